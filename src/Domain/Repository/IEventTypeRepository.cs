/*
 * Declares how event types are stored and read, scoped by account. It returns types as a keyed
 * dictionary or a paged collection, and it offers a separate read of the types named father.
 */
using LorveNo.Domain.Models;
using System.Collections.Generic;

namespace LorveNo.Domain.Repository
{
    public interface IEventTypeRepository
    {
        EventType Create(EventType eventType);
        EventType Update(EventType eventType);
        void Delete(long id);
        EventType GetById(long id);
        /// <summary>
        /// Name lookup is scoped by account id, while GetById and Delete take only the id.
        /// </summary>
        EventType GetByName(string name, long accountId);
        ICollection<EventType> GetAllFather(long accountId);
        /// <summary>
        /// Returns a dictionary keyed by long, so callers can resolve a type by key.
        /// </summary>
        IDictionary<long, EventType> GetAll(long accountId);
        ICollection<EventType> List(string search, int limit, long offset, long accountId);
    }
}
