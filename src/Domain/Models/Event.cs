/*
 * Base event model: a dated occurrence of an EventType on a Property with an optional end date,
 * owned by a user, optionally tied to a Lot or Animal, and split into EventDay entries. EventDrug
 * and EventSupplement derive from it, build themselves from an existing Event through the copy
 * constructor, and override DescriptionString to add their details.
 */
using LorveNo.Domain.Enums;
using Microsoft.Extensions.Localization;
using System;
using System.Collections.Generic;

namespace LorveNo.Domain.Models
{
    public class Event : BaseModel
    {
        public Event()
        {
            EventDay = new List<EventDay>();
        }
        /// <summary>
        /// Shallow copy: reference members such as Owner, Property and the EventDay collection are
        /// shared with the source rather than duplicated, so changes to them show through both
        /// objects.
        /// </summary>
        public Event(Event eventt)
        {
            Id = eventt.Id;
            Description = eventt.Description;
            StartDate = eventt.StartDate;
            EndDate = eventt.EndDate;
            EventType = eventt.EventType;
            Owner = eventt.Owner;
            Property = eventt.Property;
            EventDay = eventt.EventDay;
            CountEventDay = eventt.CountEventDay;
            InputType = eventt.InputType;
            Lot = eventt.Lot;
            Animal = eventt.Animal;
        }
        public long Id { get; set; }
        public string Description { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public EventType EventType { get; set; }
        public User Owner { get; set; }
        public Property Property { get; set; }
        public ICollection<EventDay> EventDay { get; set; }
        public long CountEventDay { get; set; }
        public InputTypeEnum InputType { get; set; }
        public Lot Lot { get; set; }
        public Animal Animal { get; set; }

        /// <summary>
        /// Base version ignores the localizer and returns Description as is, which may be null; the
        /// localizer defaults to null, so callers may leave it out.
        /// </summary>
        public virtual string DescriptionString(IStringLocalizer<ServiceResource> localizer = null)
        {
            return Description;
        }
    }
}
