/*
 * One read returns every SupplementType. Unlike the repository, it takes no account id.
 */
using LorveNo.Domain.Models;
using System.Collections.Generic;
using LorveNo.Domain.DTO;

namespace LorveNo.Domain.Services
{
    public interface ISupplementTypeService
    {
        ICollection<SupplementType> GetAll();
    }
}
