/*
 * Declares access to event days. Writes are split into create, a status-only update and delete,
 * and delete also takes a property id.
 */
using LorveNo.Domain.Models;
using System.Collections.Generic;

namespace LorveNo.Domain.Repository
{
    public interface IEventDayRepository
    {
        EventDay Create(EventDay eventDay);
        /// <summary>
        /// Returns nothing, so callers keep the EventDay they passed in.
        /// </summary>
        void UpdateStatus(EventDay eventDay);
        void Delete(long id, long propertyId);
        EventDay GetById(long id);
        /// <summary>
        /// Lists every day belonging to one event id.
        /// </summary>
        ICollection<EventDay> GetAllByEventId(long EventId);
    }
}
