/*
 * Declares storage access to resources. Reads and the paged search are scoped by account id, and
 * Delete takes only the id.
 */
using LorveNo.Domain.Models;
using System.Collections.Generic;

namespace LorveNo.Domain.Repository
{
    public interface IResourceRepository
    {
        Resource Create(Resource resource);
        Resource Update(Resource resource);
        /// <summary>
        /// GetById also takes the account id, so the lookup is scoped to that account.
        /// </summary>
        Resource GetById(long id, long accountId);
        Resource GetByName(string name, long accountId);
        ICollection<Resource> GetAll(long accountId);
        ICollection<Resource> List(string search, int limit, long offset, long accountId);
        void Delete(long id);
    }
}
