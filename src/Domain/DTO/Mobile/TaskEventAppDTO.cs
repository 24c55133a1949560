/*
 * Carries a task event for the mobile app: its date, start and end times, description, status,
 * event type and input type. It also holds the update type, the last update time, and the lot and
 * animal it concerns, each by id and as an object.
 */
using System;
using LorveNo.Domain.Enums;
using LorveNo.Domain.Models;

namespace LorveNo.Domain.DTO.Mobile
{
public class TaskEventAppDTO
    {
        public long Id { get; set; }
        public DateTime Date { get; set; }
        public TimeSpan StartTime { get; set; }
        public TimeSpan EndTime { get; set; }
        public String Description { get; set; }
        public TaskEventStatusEnum TaskEventStatusEnum { get; set; }
        public long EventTypeId { get; set; }
        public EventType EventType { get; set; }
        public InputTypeEnum InputType { get; set; }
        public string UpdateType { get; set; }
        public DateTime LastUpdate { get; set; }
        public long LotId { get; set; }
        public long AnimalId { get; set; }
        public Lot Lot { get; set; }
        public Animal Animal { get; set; }
        
    }
}
