/*
 * One read returns every BusinessType and takes no scope arguments.
 */
using LorveNo.Domain.Models;
using System.Collections.Generic;

namespace LorveNo.Domain.Services
{
    public interface IBusinessTypeService
    {
        ICollection<BusinessType> GetAll();
    }
}
