/*
 * Saves tracking devices together with their alert permission settings, keeps a history of those
 * settings on each save, and serves device lists, paged tables and reports. Create and Update open
 * one repository connection and run the device write, the permission write and CreateHistory on
 * its transaction. They then commit, or roll back and wrap the RepositoryException in a
 * ServiceException. ValidateSave runs before the connection is opened, so a missing or taken code
 * fails with a ValidationException and no database work. Most read methods pass straight to the
 * matching repository query and wrap its repository failures the same way. DownloadReport turns
 * the simplified report query into an Excel or PDF byte array.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using LorveNo.Domain.DTO;
using LorveNo.Domain.DTO.Reports;
using LorveNo.Domain.DTO.Reports.Filter;
using LorveNo.Domain.Enums;
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Models;
using LorveNo.Domain.Repository;
using LorveNo.Domain.Report;
using LorveNo.Infrastructure.Date;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace LorveNo.Domain.Services.Implementation
{
    /// <summary>
    /// Coordinates the device, permission, history, animal and property repositories; it holds no
    /// state of its own beyond these injected dependencies.
    /// </summary>
    public class DeviceService : BaseService, IDeviceService
    {
        private readonly ILogger _logger;
        private readonly IDeviceRepository _deviceRepository;
        private readonly IDeviceAlertPermissionsRepository _deviceAlertPermissionsRepository;
        private readonly IAnimalRepository _animalRepository;
        private readonly IPropertyRepository _propertyRepository;
        private readonly IHistoryRepository _historyRepository;
        private readonly IHistoryDeviceRepository _historyDeviceRepository;
        /// <summary>
        /// Supplies the localized texts for validation errors, and, through a culture-specific
        /// copy, the texts inside downloaded reports.
        /// </summary>
        private readonly IStringLocalizer<ServiceResource> _localizer;

        public DeviceService(ILogger<AreaService> logger,
            IDeviceRepository deviceRepository,
            IDeviceAlertPermissionsRepository deviceAlertPermissionsRepository,
            IPropertyRepository propertyRepository,
            IAnimalRepository animalRepository,
            IHistoryRepository historyRepository,
            IHistoryDeviceRepository historyDeviceRepository,
            IStringLocalizer<ServiceResource> localizer)
        {
            _logger = logger;
            _deviceRepository = deviceRepository;
            _deviceAlertPermissionsRepository = deviceAlertPermissionsRepository;
            _propertyRepository = propertyRepository;
            _animalRepository = animalRepository;
            _historyRepository = historyRepository;
            _historyDeviceRepository = historyDeviceRepository;
            _localizer = localizer;
        }

        /// <summary>
        /// Inserts a device, then its alert permissions, then the history rows, all on one
        /// transaction, and returns the device as the repository gave it back, carrying its new Id.
        /// </summary>
        public Device Create(Device device, long userId, int offsetUTC)
        {
            _logger.LogDebug("enter in: Device Create(Device device, long userId, int offsetUTC)");
            _logger.LogDebug("device: [{0}]", device);
            _logger.LogDebug("userId: [{0}]", userId);
            _logger.LogDebug("offsetUTC: [{0}]", offsetUTC);

            // Validation runs before the connection opens, so a rejected code never starts a
            // transaction.
            ValidateSave(device);

            var trans = _deviceRepository.OpenConnection();
            try
            {
                // The device must be inserted first, because its generated Id is needed as the
                // foreign key of the permission row and of the history rows.
                device = _deviceRepository.Create(device, trans.Connection);
                // The permissions object is the one hanging off the device, so it must not be
                // null; its DeviceId is set only now, because the Id did not exist before the
                // insert.
                device.DeviceAlertPermissions.DeviceId = device.Id;
                _deviceAlertPermissionsRepository.Create(device.DeviceAlertPermissions, trans.Connection);
                CreateHistory(device, userId, offsetUTC, trans);
            }
            catch (RepositoryException e)
            {
                // After the rollback the connection is closed here, because the
                // CloseConnection call below runs only after a successful commit.
                trans.Rollback();
                _deviceRepository.CloseConnection(ref trans);
                throw new ServiceException("Erro ao tentar criar o dispositivo", e);
            }

            _logger.LogDebug("exit: Device Create(Device device, long userId, int offsetUTC)");
            _logger.LogDebug("return: [{0}]", device);
            // The commit happens outside the try block, so the insert, the permission row and the
            // history rows become visible together.
            trans.Commit();
            _deviceRepository.CloseConnection(ref trans);

            return device;
        }

        /// <summary>
        /// Overwrites the device row and replaces its permission row with the values now on the
        /// device, then appends a new history snapshot, all in one transaction.
        /// </summary>
        public Device Update(Device device, long userId, int offsetUTC)
        {
            _logger.LogDebug("enter in: Device Update(Device device, long userId, int offsetUTC)");
            _logger.LogDebug("device: [{0}]", device);
            _logger.LogDebug("userId: [{0}]", userId);
            _logger.LogDebug("offsetUTC: [{0}]", offsetUTC);

            ValidateSave(device);

            var trans = _deviceRepository.OpenConnection();
            try
            {
                _deviceRepository.Update(device, trans.Connection);
                // Permissions are replaced by a delete followed by a create rather than updated in
                // place; because both run on the same transaction, a failure between them rolls
                // back to the old row.
                _deviceAlertPermissionsRepository.Delete(device.Id, trans.Connection);
                device.DeviceAlertPermissions.DeviceId = device.Id;
                _deviceAlertPermissionsRepository.Create(device.DeviceAlertPermissions, trans.Connection);
                CreateHistory(device, userId, offsetUTC, trans);

                // Commit sits inside the try block here, and the finally block closes the
                // connection after either a commit or a rollback.
                trans.Commit();
            }
            catch (RepositoryException e)
            {
                trans.Rollback();
                throw new ServiceException("Erro ao tentar atualizar o dispositivo", e);
            }
            finally
            {
                _deviceRepository.CloseConnection(ref trans);
            }

            _logger.LogDebug("exit: Device Update(Device device, long userId, int offsetUTC)");
            _logger.LogDebug("return: [{0}]", device);

            return device;
        }

        /// <summary>
        /// Removes the device and then clears it from any animal that references it, each call
        /// using its own repository connection rather than a shared transaction.
        /// </summary>
        public void Delete(long id)
        {
            _logger.LogDebug("enter in: void Delete(long id)");
            _logger.LogDebug("id: [{0}]", id);
            try
            {
                _deviceRepository.Delete(id);
                _animalRepository.DeleteDeviceFromAnimal(id);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar excluir Device", e);
            }

            _logger.LogDebug("exit: void Delete(long id)");
            _logger.LogDebug("return: [{0}]", id);
        }

        /// <summary>
        /// Writes one History row of type AlertStatus for the given user, followed by one
        /// HistoryDevice row for each of the six alert kinds. Each of those rows records whether
        /// that alert is enabled in the device's current permissions. It must run on the caller's
        /// open transaction so the snapshot commits or rolls back with the device change.
        /// </summary>
        private void CreateHistory(Device device, long userId, int offsetUTC, NpgsqlTransaction tran)
        {
            var history = new History()
            {
                HistoryType = HistoryTypeEnum.AlertStatus,
                CreatedDateTime = DateTimeUtil.ConvertToTimezone(DateTime.Now, (short)offsetUTC),
                InputType = InputTypeEnum.Device,
                User = new User()
                {
                    Id = userId
                }
            };

            // The returned History carries the generated HistoryId that links the six detail rows
            // below.
            history = _historyRepository.CreateCommand(history, tran.Connection);

            var historyDevice = new HistoryDevice()
            {
                HistoryId = history.HistoryId,
                DeviceId = device.Id
            };

            // The same HistoryDevice object is reused for all six inserts; only AlertDevice and
            // Enabled change between calls, while HistoryId and DeviceId stay fixed.
            historyDevice.AlertDevice = AlertDeviceEnum.Battery;
            historyDevice.Enabled = device.DeviceAlertPermissions.BatteryAlert;
            _historyDeviceRepository.Create(historyDevice, tran.Connection);

            historyDevice.AlertDevice = AlertDeviceEnum.AnimalOutArea;
            historyDevice.Enabled = device.DeviceAlertPermissions.AnimalOutAreaAlert;
            _historyDeviceRepository.Create(historyDevice, tran.Connection);

            historyDevice.AlertDevice = AlertDeviceEnum.AnimalOutProperty;
            historyDevice.Enabled = device.DeviceAlertPermissions.AnimalOutPropertyAlert;
            _historyDeviceRepository.Create(historyDevice, tran.Connection);

            historyDevice.AlertDevice = AlertDeviceEnum.AnomalyOnDevice;
            historyDevice.Enabled = device.DeviceAlertPermissions.AnomalyOnDeviceAlert;
            _historyDeviceRepository.Create(historyDevice, tran.Connection);

            historyDevice.AlertDevice = AlertDeviceEnum.DeviceReset;
            historyDevice.Enabled = device.DeviceAlertPermissions.DeviceResetAlert;
            _historyDeviceRepository.Create(historyDevice, tran.Connection);

            historyDevice.AlertDevice = AlertDeviceEnum.FallenDevice;
            historyDevice.Enabled = device.DeviceAlertPermissions.FallenDeviceAlert;
            _historyDeviceRepository.Create(historyDevice, tran.Connection);
        }

        /// <summary>
        /// Loads the device and then attaches its permissions by a second query, so the returned
        /// device carries the same permission shape that Create and Update expect.
        /// </summary>
        public Device GetById(long id)
        {
            _logger.LogDebug("enter in: Device GetById(long id)");
            _logger.LogDebug("id: [{0}]", id);

            Device device;

            try
            {
                device = _deviceRepository.GetById(id);
                device.DeviceAlertPermissions = _deviceAlertPermissionsRepository.GetByDeviceId(id);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar obter o dispositivo.", e);
            }

            _logger.LogDebug("exit: Device GetById(long id)");
            _logger.LogDebug("return: [{0}]", device);
            return device;
        }
        
        public ICollection<Device> GetAll(long propertyId)
        {
            _logger.LogDebug("enter in: ICollection<Device> GetAll(long propertyId)");
            _logger.LogDebug("propertyId: [{0}]", propertyId);

            ICollection<Device> devices;

            try
            {
                devices = _deviceRepository.GetAll(propertyId);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar obter lista de dispositivos.", e);
            }

            _logger.LogDebug("exit: ICollection<Device> GetAll(long propertyId)");
            return devices;
        }

        public ICollection<Device> GetAll(bool OnlyActives, long propertyId)
        {
            _logger.LogDebug("enter in: Device GetAll(bool OnlyActives, long propertyId)");
            _logger.LogDebug("OnlyActives: [{0}]", OnlyActives);
            _logger.LogDebug("propertyId: [{0}]", propertyId);

            ICollection<Device> devices;

            try
            {
                devices = _deviceRepository.GetAll(OnlyActives, propertyId);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar listar os devices", e);
            }

            _logger.LogDebug("exit: ICollection<Device> GetAll(bool OnlyActives, long propertyId)");
            _logger.LogDebug("return: [{0}]", devices);
            return devices;
        }

        /// <summary>
        /// Passes straight through to the repository; note the argument order is swapped, code
        /// first and property second, and repository failures are not wrapped here.
        /// </summary>
        public ICollection<Device> GetAllByCode(long propertyId, string code)
        {
            return _deviceRepository.GetAllByCode(code, propertyId);
        }

        public ICollection<Device> GetAllWithAnimalAssociated(long propertyId)
        {
            _logger.LogDebug("enter in: ICollection<Device> GetAllWithAnimalAssociated(long propertyId)");
            _logger.LogDebug("propertyId: [{0}]", propertyId);

            ICollection<Device> devices;

            try
            {
                devices = _deviceRepository.GetAllWithAnimalAssociated(propertyId);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar listar os devices", e);
            }

            _logger.LogDebug("exit: ICollection<Device> GetAllWithAnimalAssociated(long propertyId)");
            _logger.LogDebug("return: [{0}]", devices);

            return devices;
        }

        public ICollection<Device> GetAllWithTrajectoryAssociated(long propertyId)
        {
            _logger.LogDebug("enter in: ICollection<Device> GetAllWithTrajectoryAssociated(long propertyId)");
            _logger.LogDebug("propertyId: [{0}]", propertyId);

            ICollection<Device> devices;

            try
            {
                devices = _deviceRepository.GetAllWithTrajectoryAssociated(propertyId);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar listar os devices", e);
            }

            _logger.LogDebug("exit: ICollection<Device> GetAllWithTrajectoryAssociated(long propertyId)");
            _logger.LogDebug("return: [{0}]", devices);

            return devices;
        }
        
        /// <summary>
        /// A device code is required and must not belong to any other device. The repository
        /// returns the Id of the device holding the code, and any value of zero or less counts as
        /// "not taken". Example: a new device (Id 0) with a code held by device 7 gives 7 &gt; 0
        /// and 0 ≠ 7, so it is rejected. Updating device 7 with its own code gives 7 == 7, so it
        /// passes.
        /// </summary>
        private void ValidateSave(Device device)
        {
            if(string.IsNullOrEmpty(device.Code)) {
                throw new Exceptions.ValidationException(_localizer["Device.CodeEmpty"]);
            }

            var deviceCodeId=_deviceRepository.GetIdByCode(device.Code);
            if(deviceCodeId >0 && device.Id != deviceCodeId)
                throw new ValidationException(_localizer["Device.CodeAlreadyActive"]);
        }

        /// <summary>
        /// Returns one page of devices matching the search text, starting at row offset start with
        /// at most length rows; the empty list assigned first is replaced by the repository result.
        /// </summary>
        public ICollection<Device> List(string search, int length, long start, long propertyId)
        {
            _logger.LogDebug("enter in: Device List(string search, int length, long start, long propertyId)");
            _logger.LogDebug("search: [{0}]", search);
            _logger.LogDebug("lenght: [{0}]", length);
            _logger.LogDebug("start: [{0}]", start);
            _logger.LogDebug("propertyId: [{0}]", propertyId);

            ICollection<Device> devices = new List<Device>();
            try
            {
                devices = _deviceRepository.List(search, length, start, propertyId);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar listar Device", e);
            }

            _logger.LogDebug("exit: ICollection<Device> List(string search, int length, long start, long propertyId)");
            _logger.LogDebug("return: [{0}]", devices);
            return devices;
        }



        /// <summary>
        /// Builds the response for a paged table request: it echoes Draw back, fetches one page
        /// through List, and derives the filtered total and the page count.
        /// </summary>
        public DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest, long propertyId)
        {
            _logger.LogDebug("enter in: DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest)");
            _logger.LogDebug("dtRequest: [{0}]", dtRequest);

            var response = new DataTableResponseDTO()
            {
                Draw = dtRequest.Draw
            };

            // A zero page length is rejected up front, since it would make the page-count division
            // below meaningless.
            if (dtRequest.Length == 0)
            {
                throw new Exceptions.ValidationException(_localizer["DataTable.LengthShouldBeGreaterThanZero"]);
            }

            try
            {
                response.Data = this.List(dtRequest.Search, dtRequest.Length, dtRequest.Start, propertyId);

                // The cast assumes List returns a List<Device>; an empty or null page yields zero
                // filtered records.
                if (response.Data != null && ((List<Device>)response.Data).Count > 0)
                {
                    // The filtered total is not the page size; each row carries the total match
                    // count in its Count property, so the first row is read for it.
                    response.RecordsFiltered = ((List<Device>)response.Data)[0].Count;
                }
                else
                {
                    response.RecordsFiltered = 0;
                }

                // Pages are rounded up: with 45 filtered records and a length of 10, 45 / 10 = 4.5
                // becomes 5 pages.
                response.PagesTotal = Convert.ToInt32(Math.Ceiling((double)response.RecordsFiltered / dtRequest.Length));
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar listar Device", e);
            }

            _logger.LogDebug("exit: DataTableResponse ListDataTable(DataTableRequest dtRequest)");
            _logger.LogDebug("return: [{0}]", response);
            return response;
        }

        /// <summary>
        /// Returns one page of report rows for the filter; unlike DownloadReport, the UTC offset
        /// here is taken from the caller, not from the property.
        /// </summary>
        public ICollection<DeviceReportDTO> Report(DeviceFilterReport filter, int lenght, long start, long propertyId, int offSetUTC)
        {
            _logger.LogDebug("enter in:  ICollection<DeviceReportDTO> Report(DeviceFilterReport filter, int lenght, long start, long property, int offSetUTC)");
            _logger.LogDebug("filter: [{0}]", filter);
            _logger.LogDebug("lenght: [{0}]", lenght);
            _logger.LogDebug("start: [{0}]", start);
            _logger.LogDebug("property: [{0}]", propertyId);
            _logger.LogDebug("offSetUTC: [{0}]", offSetUTC);

            ICollection<DeviceReportDTO> devices;
            try
            {
                devices = _deviceRepository.Report(filter, lenght, start, propertyId, offSetUTC);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar listar dispositivos ativos", e);
            }

            _logger.LogDebug("exit: ICollection<DeviceReportDTO> Report(DeviceFilterReport filter, int lenght, long start, long property, int offsetUTC)");
            _logger.LogDebug("return: [{0}]", devices);

            return devices;
        }

        /// <summary>
        /// Produces a downloadable report file for the whole filtered result rather than one page,
        /// using the simplified report query, the property's stored UTC offset and the filter's
        /// language.
        /// </summary>
        public ReportFile DownloadReport(DeviceFilterReport filter, int downloadType, long propertyId)
        {
            _logger.LogDebug("enter in: byte[] DownloadReport(DeviceFilterReport filter, int downloadType, long propertyId)");
            _logger.LogDebug("filter: [{0}]", filter);
            _logger.LogDebug("downloadType: [{0}]", downloadType);
            _logger.LogDebug("propertyId: [{0}]", propertyId);

            byte[] response;
            MemoryStream reportStream;
            short offsetUTC = 0;
            ReportFile reportFile;
            try
            {
                // The offset comes from the property record, so report times follow the property's
                // zone regardless of who downloads it.
                offsetUTC = _propertyRepository.GetOffsetUTCById(propertyId);

                // A culture-bound localizer is built from the filter's language code, so headers,
                // cell texts and the file name are in the requested language rather than the
                // request culture.
                var localizer = _localizer.WithCulture(new System.Globalization.CultureInfo(filter.Language));
                // Only the Excel value selects the spreadsheet; every other downloadType value
                // produces the PDF.
                if (downloadType == (int)DownloadTypeEnum.Excel)
                {
                    var report = new DeviceReportExcel(localizer);
                    reportStream = report.CreateExcelDoc(this._deviceRepository.SimplifiedReport(filter, propertyId, offsetUTC));
                }
                else
                {
                    var report = new DeviceReportPdf(localizer);
                    // The PDF variant also receives the property name, fetched by a separate
                    // query, for its header.
                    reportStream = report.CreateReport(this._deviceRepository.SimplifiedReport(filter, propertyId, offsetUTC),
                             this._propertyRepository.GetNameById(propertyId));
                }

                // The stream is rewound after writing; MemoryStream.ToArray copies the whole
                // written contents regardless of the current position.
                reportStream.Seek(0, SeekOrigin.Begin);
                response = reportStream.ToArray();

                // The file name is the localized report title only; no extension is added here.
                reportFile = new ReportFile
                {
                    Data = response,
                    Name = localizer["report.title.lastDataReceived"]
                };
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar listar os devices.", e);
            }

            _logger.LogDebug("exit: byte[] DownloadReport(DeviceFilterReport filter, int downloadType, long propertyId)");
            _logger.LogDebug("return: [{0}]", response);
            return reportFile;
        }
    }
}
