/*
 * Service layer over the gateway repository for creating, updating, deleting, looking up and
 * listing gateways. Create, Update, Delete, GetById, GetAll, GetByMacAddress and List each log
 * their inputs at debug level, forward the call to IGatewayRepository and rewrap any
 * RepositoryException as a ServiceException that keeps the original as inner exception. Create and
 * Update first run ValidateSave, which rejects a gateway without coordinates and trims its
 * description, so the repository is called only after that check passes. ListDataTable builds a
 * paged table response on top of List, reading the filtered total from the first row and deriving
 * the page count from it.
 */
using System;
using System.Collections.Generic;
using LorveNo.Domain.DTO;
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Models;
using LorveNo.Domain.Repository;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;

namespace LorveNo.Domain.Services.Implementation
{
    public class GatewayService : BaseService, IGatewayService
    {
        private readonly ILogger _logger;
        private readonly IGatewayRepository _gatewayRepository;
        /// <summary>
        /// Resolves the resource keys for validation messages; ValidateSave and ListDataTable are
        /// its only readers.
        /// </summary>
        private readonly IStringLocalizer<ServiceResource> _localizer;

        public GatewayService(ILogger<GatewayService> logger,
            IGatewayRepository gatewayRepository,
            IStringLocalizer<ServiceResource> localizer)
        {
            _logger = logger;
            _gatewayRepository = gatewayRepository;
            _localizer = localizer;
        }

        /// <summary>
        /// Returns the same reference it received, not an object read back from the repository.
        /// </summary>
        public Gateway Create(Gateway gateway)
        {
            _logger.LogDebug("enter in: Gateway Create(Gateway gateway)");
            _logger.LogDebug("area: [{0}]", gateway);

            // Runs outside the try, so a ValidationException reaches the caller unwrapped and the
            // repository is never called for an invalid gateway.
            ValidateSave(gateway);

            try
            {
                _gatewayRepository.Create(gateway);
            }
            catch (RepositoryException e)
            {
                // Wrapping keeps the repository exception as InnerException, so callers catch
                // ServiceException for storage failures and ValidationException for bad input.
                throw new ServiceException("Erro ao tentar criar Gateway", e);
            }

            _logger.LogDebug("exit: Gateway Create(Gateway gateway)");
            _logger.LogDebug("return: [{0}]", gateway);

            return gateway;
        }

        public Gateway Update(Gateway gateway)
        {
            _logger.LogDebug("enter in: Gateway Update(Gateway gateway)");
            _logger.LogDebug("area: [{0}]", gateway);

            // The description trim in ValidateSave applies to updates too, so a stored description
            // is replaced by its trimmed form.
            ValidateSave(gateway);

            try
            {
                _gatewayRepository.Update(gateway);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar atualizar Gateway", e);
            }

            _logger.LogDebug("exit: Gateway Update(Gateway gateway)");
            _logger.LogDebug("return: [{0}]", gateway);

            return gateway;
        }

        /// <summary>
        /// No existence check is made here; the repository decides what an unknown id means, and
        /// only its RepositoryException is wrapped.
        /// </summary>
        public void Delete(long id)
        {
            _logger.LogDebug("enter in: void Delete(long propertyId)");
            _logger.LogDebug("id: [{0}]", id);

            try
            {
                _gatewayRepository.Delete(id);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar excluir Gateway", e);
            }

            _logger.LogDebug("exit: void Delete(long propertyId)");
            _logger.LogDebug("return: [{0}]", id);
        }

        public Gateway GetById(long id)
        {
            _logger.LogDebug("enter in: Gateway GetById(long id)");
            _logger.LogDebug("id: [{0}]", id);

            Gateway gateway;
            try
            {
                // An unknown id is not turned into an exception here; whatever the repository
                // returns is passed through unchanged.
                gateway = _gatewayRepository.GetById(id);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar obter Gateway", e);
            }

            _logger.LogDebug("exit: Gateway GetById(long id)");
            _logger.LogDebug("return: [{0}]", gateway);

            return gateway;
        }

        public ICollection<Gateway> GetAll(long propertyId)
        {
            _logger.LogDebug("enter in: ICollection<Device> GetAll(long propertyId)");
            _logger.LogDebug("propertyId: [{0}]", propertyId);

            ICollection<Gateway> gatewayList;
            try
            {
                gatewayList = _gatewayRepository.GetAll(propertyId);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar listar os gateways", e);
            }

            _logger.LogDebug("exit: ICollection<Device> GetAll(long propertyId)");

            return gatewayList;
        }

        /// <summary>
        /// Returns the DTO form rather than the Gateway entity; GatewayStatusService makes the same
        /// repository call to resolve the gateway named in a status event.
        /// </summary>
        public GatewayDTO GetByMacAddress(string macAddress)
        {
            _logger.LogDebug("enter in: GatewayDTO GetIdByMacAddress(string macAddress)");
            _logger.LogDebug("macAddress: [{0}]", macAddress);

            GatewayDTO gateway;
            try
            {
                gateway = _gatewayRepository.GetByMacAddress(macAddress);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar obter Gateway pelo endereço MAC", e);
            }

            _logger.LogDebug("exit: GatewayDTO GetByMacAddress(string macAddress)");
            _logger.LogDebug("return: [{0}]", gateway);

            return gateway;
        }
        
        public ICollection<Gateway> List(string search, int length, long start, long propertyId)
        {
            _logger.LogDebug("enter in: Gateway List(string search, int length, long start, long propertyId)");
            _logger.LogDebug("search: [{0}]", search);
            _logger.LogDebug("lenght: [{0}]", length);
            _logger.LogDebug("start: [{0}]", start);
            _logger.LogDebug("propertyId: [{0}]", propertyId);

            // This empty list is replaced whenever the repository call succeeds; if the call
            // throws, the method leaves through the wrapped exception, so the empty list is never
            // returned.
            ICollection<Gateway> gateways = new List<Gateway>();
            try
            {
                gateways = _gatewayRepository.List(search, length, start, propertyId);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar listar Gateway", e);
            }

            _logger.LogDebug("exit: ICollection<Gateway> List(string search, int length, long start, long propertyId)");
            _logger.LogDebug("return: [{0}]", gateways);

            return gateways;
        }

        /// <summary>
        /// Draw is copied back unchanged so the response can be paired with its request; the page
        /// window comes from dtRequest.Start and Length.
        /// </summary>
        public DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest, long propertyId)
        {
            _logger.LogDebug("enter in: DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest)");
            _logger.LogDebug("dtRequest: [{0}]", dtRequest);

            DataTableResponseDTO gatewayData = new DataTableResponseDTO();
            
            gatewayData.Draw = dtRequest.Draw;

            // Length is the divisor in the page-count calculation below, so zero is rejected
            // before any query is made.
            if(dtRequest.Length == 0)
            {
                throw new ValidationException(_localizer["DataTable.LengthShouldBeGreaterThanZero"]);
            }
            
            try
            {
                gatewayData.Data = List(dtRequest.Search, dtRequest.Length, dtRequest.Start, propertyId);
                // The result is cast to List<Gateway>, so this relies on the repository returning
                // that concrete collection type.
                if(gatewayData.Data != null && ((List<Gateway>)gatewayData.Data).Count > 0)
                {
                    // The total matching row count is read from the Count property of the first
                    // returned gateway, not from the number of rows on this page.
                    gatewayData.RecordsFiltered = ((List<Gateway>)gatewayData.Data)[0].Count;
                }
                else
                {
                    gatewayData.RecordsFiltered = 0;
                }
                // Example: RecordsFiltered 23 with Length 10 gives 2.3, rounded up to 3 pages; an
                // empty result gives 0 pages.
                gatewayData.PagesTotal = Convert.ToInt32(Math.Ceiling((double)gatewayData.RecordsFiltered / dtRequest.Length));
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar listar Device", e);
            }

            _logger.LogDebug("exit: DataTableResponse ListDataTable(DataTableRequest dtRequest)");
            _logger.LogDebug("return: [{0}]", gatewayData);

            return gatewayData;
        }

        /// <summary>
        /// Changes the gateway as well as checking it; a whitespace-only CoordinatesLine passes
        /// because only null and empty are rejected.
        /// </summary>
        private void ValidateSave(Gateway gateway)
        {
            if (string.IsNullOrEmpty(gateway.CoordinatesLine))
            {
                throw new ValidationException(_localizer["Gateway.CoordinateEmpty"]);
            }
            // Description is trimmed when present; a null description is left as null.
            gateway.Description = gateway.Description?.Trim();
        }
    }
}
