/*
 * Notification for a property, with its AlertEnum type, message, the Date it concerns and a
 * separate CreationDate.
 */
using LorveNo.Domain.Enums;
using System;

namespace LorveNo.Domain.Models
{
    public class Notify
    {
        public long Id { get; set; }
        public AlertEnum Type { get; set; }
        public DateTime Date { get; set; }
        public string Message { get; set; }
        public long PropertyId { get; set; }
        public DateTime CreationDate { get; set; }
    }
}
