/*
 * Exposes device models through a read-only service: GetById and GetAll each log their entry at
 * debug level, call one method on the injected repository, and rethrow a RepositoryException as a
 * ServiceException that keeps the original as its inner exception.
 */
using LorveNo.Domain.DTO;
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Models;
using LorveNo.Domain.Repository;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;

namespace LorveNo.Domain.Services.Implementation
{
    public class DeviceModelService : BaseService, IDeviceModelService
    {
        private readonly ILogger _logger;
        private readonly IDeviceModelRepository _deviceModelRepository;        
        private readonly IStringLocalizer<ServiceResource> _localizer;

        public DeviceModelService(ILogger<DeviceModelService> logger, IDeviceModelRepository deviceModelRepository, IStringLocalizer<ServiceResource> localizer)
        {
            _logger = logger;
            _deviceModelRepository = deviceModelRepository;
            _localizer = localizer;
        }

        /// <summary>
        /// Returns the repository's result for the id unchanged and logs it; exceptions other than
        /// RepositoryException reach the caller unwrapped.
        /// </summary>
        public DeviceModel GetById(long id)
        {
            _logger.LogDebug("enter in: DeviceModel GetById(long id)");
            _logger.LogDebug("id: [{0}]", id);
            DeviceModel item;
            try
            {
                item = _deviceModelRepository.GetById(id);
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao tentar obter o DeviceModel", ex);
            }
            _logger.LogDebug("exit: DeviceModel GetById(long id)");
            _logger.LogDebug("return: [{0}]", item);
            return item;
        }

        /// <summary>
        /// Loads every device model with no account argument, unlike the account-scoped queries of
        /// CustomerSupplierService; only entry and exit are logged, not the list itself.
        /// </summary>
        public ICollection<DeviceModel> GetAll()
        {
            _logger.LogDebug("enter in: ICollection<DeviceModel> GetAll()");
            ICollection<DeviceModel> list;
            try
            {
                list = _deviceModelRepository.GetAll();               
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao tentar obter lista de DeviceModels", ex);
            }
            _logger.LogDebug("exit: ICollection<DeviceModel> GetAll()");
            return list;
        }
    }
}
