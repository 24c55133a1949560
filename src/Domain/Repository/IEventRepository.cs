/*
 * Declares how events are stored and read. Reads and delete are scoped by property id. Updates
 * come in two forms: one that changes dates and takes a day to remove, and one that updates the
 * event and inserts a day.
 */
using LorveNo.Domain.Models;
using System;
using System.Collections.Generic;

namespace LorveNo.Domain.Repository
{
    public interface IEventRepository
    {
        Event Create(Event eventt);
        /// <summary>
        /// Takes the EventDay to delete along with the event whose dates change.
        /// </summary>
        Event UpdateDate(Event eventt, EventDay deleteEventDay);
        Event UpdateEventAndInsertDay(Event eventt);
        Event GetById(long id, long propertyId);
        /// <summary>
        /// Takes a date window and a property, and returns events keyed by long rather than as a
        /// list.
        /// </summary>
        IDictionary<long, Event> List(DateTime startDate, DateTime endDate, long propertyId);
        void Delete(long id, long propertyId);
    }
}
