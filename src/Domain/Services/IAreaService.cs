/*
 * Service operations for Area records. Each is scoped by a property id except Create and Update,
 * which take only the Area.
 */
using System.Collections.Generic;
using LorveNo.Domain.DTO;
using LorveNo.Domain.Models;

namespace LorveNo.Domain.Services
{
    public interface IAreaService
    {
        Area Create(Area area);
        Area Update(Area area);
        Area GetById(long id, long propertyId);
        ICollection<Area> List(string search, int lenght, long start, long propertyId);
        ICollection<Area> GetAll(long propertyId);
        /// <summary>
        /// Filters on a bool levelBase in addition to the property id.
        /// </summary>
        ICollection<Area> GetAllByLevel(long propertyId, bool levelBase);
        DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest, long propertyId);
        void Delete(long id, long propertyId);
    }
}
