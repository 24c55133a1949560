/*
 * Event type that forms a tree, with EventTypeFather as the parent and EventTypes as the children;
 * SpecificEvent and FatherType tag it with enum kinds, Default marks a default entry and Account
 * scopes it.
 */
using System.Collections.Generic;

namespace LorveNo.Domain.Models
{
    public class EventType : EntryBaseModel
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public EventType EventTypeFather { get; set; }
        public ICollection<Event> Event { get; set; }
        public Account Account { get; set; }
        public ICollection<EventType> EventTypes { get; set; }
        public Enums.SpecificEventEnum SpecificEvent { get; set; }
        public string Label { get; set; }
        public bool Default { get; set; }
        public Enums.FatherTypeEnum FatherType { get; set; }
    }
}
