/*
 * Declares storage access to resources placed in areas, keyed by int ids. It offers a paged search
 * per property, a read by area and a lookup by code within a property.
 */
using LorveNo.Domain.Models;
using System.Collections.Generic;

namespace LorveNo.Domain.Repository
{
    public interface IResourceAreaRepository
    {
        ResourceArea Create(ResourceArea resourceArea);
        ResourceArea Update(ResourceArea resourceArea);
        ResourceArea GetById(int id);
        ICollection<ResourceArea> List(string search, int limit, long offset, long propertyId);
        void Delete(int id);
        ICollection<ResourceArea> GetByArea(long areaId);
        /// <summary>
        /// The code lookup is scoped by property id and returns a single entry.
        /// </summary>
        ResourceArea GetByCode(string code, long propertyId);
    }
}
