/*
 * Declares read-only access to device models, by id or as a full list.
 */
using LorveNo.Domain.Models;
using System.Collections.Generic;

namespace LorveNo.Domain.Repository
{
    public interface IDeviceModelRepository
    {
        DeviceModel GetById(long Id);
        ICollection<DeviceModel> GetAll(); 
    }
}
