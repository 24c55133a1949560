/*
 * Declares read-only access to resource types, by int id or as a list per account.
 */
using LorveNo.Domain.Models;
using System.Collections.Generic;

namespace LorveNo.Domain.Repository
{
    public interface IResourceTypeRepository
    {
        ResourceType GetById(int id);
        ICollection<ResourceType> GetAll(long accountId);
    }
}
