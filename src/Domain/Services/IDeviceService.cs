/*
 * Service operations for Device records. Create and update take the acting user id and a UTC
 * offset, reads are scoped by a property id, and the report methods turn a DeviceFilterReport into
 * DeviceReportDTO rows or a downloadable ReportFile.
 */
using LorveNo.Domain.Models;
using System.Collections.Generic;
using LorveNo.Domain.DTO;
using LorveNo.Domain.DTO.Reports.Filter;
using LorveNo.Domain.DTO.Reports;

namespace LorveNo.Domain.Services
{
    public interface IDeviceService
    {

        /// <summary>
        /// offsetUTC is an int. Report takes it as well, while DownloadReport does not.
        /// </summary>
        Device Create(Device device, long userId, int offsetUTC);

        Device Update(Device device, long userId, int offsetUTC);

        void Delete(long id);

        Device GetById(long id);

        ICollection<Device> List(string search, int length, long start, long propertyId);

        ICollection<Device> GetAll(long propertyId);

        ICollection<Device> GetAllByCode(long propertyId, string code);

        DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest, long propertyId);

        /// <summary>
        /// This overload of GetAll puts an onlyActives flag ahead of the property id.
        /// </summary>
        ICollection<Device> GetAll(bool onlyActives, long propertyId);

        ICollection<Device> GetAllWithAnimalAssociated(long propertyId);

        ICollection<Device> GetAllWithTrajectoryAssociated(long propertyId);

        ICollection<DeviceReportDTO> Report(DeviceFilterReport filter, int lenght, long start, long propertyId, int offsetUTC);

        ReportFile DownloadReport(DeviceFilterReport filter, int downloadType, long propertyId);
    }
}
