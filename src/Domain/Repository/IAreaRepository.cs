/*
 * Declares how areas are stored and read. Most reads are scoped to a property id, and lookup by
 * name and the georeferencing read also take an account id. Callers choose between a flat
 * collection, a filtered or paged collection and a keyed dictionary, depending on how they will
 * use the result.
 */
using LorveNo.Domain.Models;
using System.Collections.Generic;

namespace LorveNo.Domain.Repository
{
    public interface IAreaRepository
    {
        Area Create(Area area);
        Area Update(Area area);
        Area GetById(long id, long propertyId);
        Area GetByName(string name, long accountId, long propertyId);
        string GetNameById(long areaId);
        ICollection<Area> GetAll(long propertyId);
        ICollection<Area> GetAllByLevel(long propertyId, bool levelBase);
        /// <summary>
        /// Takes a search text, a limit and an offset, so callers page through the property's areas
        /// instead of loading all of them.
        /// </summary>
        ICollection<Area> List(string search, int limit, long offset, long propertyId);
        void Delete(long id);
        ICollection<Area> GetAllGeoreferencingByPropertyId(long propertyId, long accountId);
        /// <summary>
        /// Returns a dictionary keyed by long rather than a collection, so callers can look an area
        /// up by key.
        /// </summary>
        IDictionary<long, Area> GetHierarquicalArea(long propertyId);
    }
}
