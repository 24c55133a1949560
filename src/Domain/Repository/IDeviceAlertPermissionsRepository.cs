/*
 * Declares access to a device's alert permissions. Create and Delete run on an NpgsqlConnection
 * the caller supplies, so they work inside whatever connection handling the caller already has.
 * Reading by device id takes no connection.
 */
using LorveNo.Domain.Models;
using Npgsql;

namespace LorveNo.Domain.Repository
{
    public interface IDeviceAlertPermissionsRepository
    {
        void Create(DeviceAlertPermissions deviceAlertPermissions, NpgsqlConnection conn);
        void Delete(long deviceId, NpgsqlConnection conn);
        DeviceAlertPermissions GetByDeviceId(long deviceId);
    }
}
