/*
 * One dated day of an Event, holding that day's TaskEvent entries; Event.EventDay holds the other
 * side of the link.
 */
using System;
using System.Collections.Generic;

namespace LorveNo.Domain.Models
{
    public class EventDay : BaseModel
    {
        public long Id { get; set; }
        public DateTime Date { get; set; }
        public Event Event { get; set; }
        public ICollection<TaskEvent> TaskEvent { get; set; }
    }
}
