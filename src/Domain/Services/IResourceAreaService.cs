/*
 * Declares upkeep of resource areas keyed by int id; both the plain and the DataTables listings
 * are filtered by property id.
 */
using System.Collections.Generic;
using LorveNo.Domain.DTO;
using LorveNo.Domain.Models;

namespace LorveNo.Domain.Services
{

    public interface IResourceAreaService
    {

        ResourceArea Create(ResourceArea resourceArea);

        ResourceArea Update(ResourceArea resourceArea);

        ResourceArea GetById(int id);

        ICollection<ResourceArea> List(string search, int lenght, long start, long propertyId);

        DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest, long propertyId);

        void Delete(int id);

    }
}
