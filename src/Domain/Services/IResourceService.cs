/*
 * Declares upkeep of resources in which create, update, read and the listings take an account id,
 * while Delete takes only the resource id.
 */
using System.Collections.Generic;
using LorveNo.Domain.DTO;
using LorveNo.Domain.Models;

namespace LorveNo.Domain.Services
{

    public interface IResourceService
    {

        Resource Create(Resource resource, long accountId);

        Resource Update(Resource resource, long accountId);

        Resource GetById(long id, long accountId);

        ICollection<Resource> GetAll(long accountId);

        ICollection<Resource> List(string search, int lenght, long start, long accountId);

        DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest, long accountId);

        void Delete(long id);

    }
}
