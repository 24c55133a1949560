/*
 * Declares how devices are stored and read, scoped mostly by property id. A caller can get a
 * transaction from OpenConnection, run the connection-taking Create or Update overloads, and then
 * hand that transaction to CloseConnection. The other overloads need no connection. The two report
 * methods return DTO rows: the full report is paged, and the simplified report is not.
 */
using System.Collections.Generic;
using LorveNo.Domain.DTO.Reports;
using LorveNo.Domain.DTO.Reports.Filter;
using LorveNo.Domain.Models;
using Npgsql;

namespace LorveNo.Domain.Repository
{
    public interface IDeviceRepository
    {
        /// <summary>
        /// Returns the transaction that the later connection-taking calls and CloseConnection work
        /// with, so it is called first.
        /// </summary>
        NpgsqlTransaction OpenConnection();
        /// <summary>
        /// Takes the transaction by ref, so the method can reassign the caller's variable, for
        /// example to clear it after closing.
        /// </summary>
        void CloseConnection(ref NpgsqlTransaction tran);

        Device Create(Device device);
        /// <summary>
        /// Create and Update each come in two forms, one with and one without a caller-supplied
        /// NpgsqlConnection.
        /// </summary>
        Device Create(Device device, NpgsqlConnection conn);
        Device Update(Device device, NpgsqlConnection conn);
        Device Update(Device device);
        void Delete(long id);
        Device GetById(long id);
        ICollection<Device> GetAllByCode(string code, long propertyId);
        ICollection<Device> GetAll(long propertyId);
        ICollection<Device> List(string search, int limit, long offset, long propertyId);
        ICollection<Device> GetAll(bool onlyActives, long propertyId);
        ICollection<Device> GetAllWithAnimalAssociated(long propertyId);
        ICollection<Device> GetAllWithTrajectoryAssociated(long propertyId);
        /// <summary>
        /// Unlike GetAllByCode, this lookup has no property scope and returns a single long instead
        /// of a collection.
        /// </summary>
        long GetIdByCode(string code);
        /// <summary>
        /// The paged report takes offsetUTC as int, while SimplifiedReport takes it as short and
        /// has no lenght or start.
        /// </summary>
        ICollection<DeviceReportDTO> Report(DeviceFilterReport filter, int lenght, long start, long propertyId, int offsetUTC);
        ICollection<DeviceReportDTO> SimplifiedReport(DeviceFilterReport filter, long propertyId, short offsetUTC);
    }
}
