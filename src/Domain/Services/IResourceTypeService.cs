/*
 * Declares lookup of resource types by int id, or of all types for an account.
 */
using System.Collections.Generic;
using LorveNo.Domain.DTO;
using LorveNo.Domain.Models;


namespace LorveNo.Domain.Services
{
    public interface IResourceTypeService
    {
        ResourceType GetById(int id);

        ICollection<ResourceType> GetAll(long accountId);
    }
}
