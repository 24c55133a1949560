/*
 * Application service for Address records. Each public method logs its entry and arguments at
 * debug level, then delegates to IAddressRepository. Any RepositoryException is turned into a
 * ServiceException that keeps the original as its inner exception, so callers only ever handle
 * service-level errors. Create and Update first run ValidateSave, then return the same instance
 * they were given with Active set to true. The class keeps no state beyond its injected
 * dependencies.
 */
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Models;
using LorveNo.Domain.Repository;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;

namespace LorveNo.Domain.Services.Implementation
{
    public class AddressService : BaseService, IAddressService
    {
        private readonly ILogger _logger;
        private readonly IAddressRepository _addressRepository;
        private readonly IStringLocalizer<ServiceResource> _localizer;

        /// <summary>
        /// Dependencies arrive through constructor injection and are stored as given, with no null
        /// checks.
        /// </summary>
        public AddressService(
            ILogger<AddressService> logger,
            IAddressRepository addressRepository,
            IStringLocalizer<ServiceResource> localizer
        )
        {
            _logger = logger;
            _addressRepository = addressRepository;
            _localizer = localizer;
        }

        /// <summary>
        /// Returns the argument instance itself, not anything produced by the repository call.
        /// </summary>
        public Address Create(Address address)
        {
            _logger.LogDebug("enter in: Address Create(Address address)");
            _logger.LogDebug("address: [{0}]", address);

            // Validation runs outside the try block, so an exception it throws reaches the caller
            // as-is and is not wrapped in ServiceException.
            ValidateSave(address);

            try
            {
                _addressRepository.Create(address);
            }
            catch (RepositoryException ex)
            {
                // Passing ex as the inner exception keeps the repository failure and its stack
                // trace for whoever catches the ServiceException.
                throw new ServiceException("Erro ao tentar criar Address", ex);
            }

            _logger.LogDebug("exit: Address Create(Address address)");
            _logger.LogDebug("return: [{0}]", address);

            // Active is assigned only after the repository call and the exit log, so the logged
            // return value shows Active as it was before this line.
            address.Active = true;
            return address;
        }

        public Address Update(Address address)
        {
            _logger.LogDebug("enter in: Address Update(Address address)");
            _logger.LogDebug("address: [{0}]", address);

            // Same pre-save check as Create, also outside the try, so its exceptions are not
            // wrapped.
            ValidateSave(address);

            try
            {
                _addressRepository.Update(address);
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao tentar criar Address", ex);
            }

            _logger.LogDebug("exit: Address Update(Address address)");
            _logger.LogDebug("return: [{0}]", address);

            address.Active = true;
            return address;
        }

        /// <summary>
        /// The repository result is returned unchanged, so the repository decides what happens when
        /// no Address has this id.
        /// </summary>
        public Address GetById(long id)
        {
            _logger.LogDebug("enter in: Address GetById(long id)");
            _logger.LogDebug("id: [{0}]", id);

            Address address;

            try
            {
                address = _addressRepository.GetById(id);
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao tentar obter Address", ex);
            }

            _logger.LogDebug("exit: Address GetById(long id)");
            _logger.LogDebug("return: [{0}]", address);

            return address;
        }

        public ICollection<Address> GetAll()
        {
            _logger.LogDebug("enter in: ICollection<Address> GetAll()");

            ICollection<Address> addressList;

            try
            {
                addressList = _addressRepository.GetAll();
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao tentar obter lista de Address", ex);
            }

            _logger.LogDebug("exit: ICollection<Address> GetAll()");

            return addressList;
        }

        /// <summary>
        /// Passes the active flag straight to the repository, so one call can fetch either the
        /// active or the inactive addresses of a property.
        /// </summary>
        public ICollection<Address> GetAllByPropertyId(long propertyId, bool active)
        {
            _logger.LogDebug("enter in: ICollection<Address> GetAllByPropertyId(long propertyId, bool active)");
            _logger.LogDebug("propertyId: [{0}]", propertyId);
            _logger.LogDebug("active: [{0}]", active);

            ICollection<Address> addressList;

            try
            {
                addressList = _addressRepository.GetAllByPropertyId(propertyId, active);
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao tentar obter lista de Address", ex);
            }

            _logger.LogDebug("exit: ICollection<Address> GetAllByPropertyId(long propertyId, bool active)");

            return addressList;
        }

        /// <summary>
        /// Calls a dedicated repository method rather than GetAllByPropertyId with active set to
        /// true.
        /// </summary>
        public ICollection<Address> GetAllActiveByPropertyId(long propertyId)
        {
            _logger.LogDebug("enter in: ICollection<Address> GetAllActiveByPropertyId(long propertyId)");
            _logger.LogDebug("propertyId: [{0}]", propertyId);

            ICollection<Address> addressList;

            try
            {
                addressList = _addressRepository.GetAllActiveByPropertyId(propertyId);
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao tentar obter lista de Address", ex);
            }

            _logger.LogDebug("exit: ICollection<Address> GetAllActiveByPropertyId(long propertyId)");

            return addressList;
        }

        /// <summary>
        /// Nothing is returned, so the "return" debug line logs the id that was deleted.
        /// </summary>
        public void Delete(long id)
        {
            _logger.LogDebug("enter in: void Delete(long id)");
            _logger.LogDebug("id: [{0}]", id);

            try
            {
                _addressRepository.Delete(id);
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao tentar excluir Address", ex);
            }

            _logger.LogDebug("exit: void Delete(long id)");
            _logger.LogDebug("return: [{0}]", id);
        }

        /// <summary>
        /// Shared pre-save check called by Create and Update before they reach the repository.
        /// </summary>
        private void ValidateSave(Address address)
        {

        }
    }
}
