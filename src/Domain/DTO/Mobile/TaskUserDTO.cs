using System;

namespace LorveNo.Domain.DTO.Mobile
{
    /// <summary>
    /// Open task of a user with its day, time slot and event type.
    /// </summary>
    public class TaskUserDTO
    {
        public long TaskId { get; set; }
        public string Description { get; set; }
        public TimeSpan StartTime { get; set; }
        public TimeSpan EndTime { get; set; }
        public DateTime Date { get; set; }
        public string EventTypeDescription { get; set; }
    }
}
