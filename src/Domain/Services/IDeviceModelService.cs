/*
 * Reads for DeviceModel: one lookup by id and a full listing.
 */
using LorveNo.Domain.Models;
using System.Collections.Generic;

namespace LorveNo.Domain.Services
{
    public interface IDeviceModelService
    {
        DeviceModel GetById(long Id);
        ICollection<DeviceModel> GetAll();
    }
}
