/*
 * Wraps ICountryRepository for Country records, offering create, update, lookup by a long id and a
 * full listing. Each method logs at Debug level on entry and exit. A RepositoryException is
 * rethrown as a ServiceException with the original as its inner exception. No validation runs
 * before Create or Update, so the object goes to the repository exactly as received.
 */
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Models;
using LorveNo.Domain.Repository;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;

namespace LorveNo.Domain.Services.Implementation
{
    public class CountryService : BaseService, ICountryService
    {
        private readonly ILogger _logger;
        private readonly ICountryRepository _countryRepository;
        private readonly IStringLocalizer<ServiceResource> _localizer;

        public CountryService(ILogger<CountryService> logger, ICountryRepository countryRepository, IStringLocalizer<ServiceResource> localizer)
        {
            _logger = logger;
            _countryRepository = countryRepository;
            _localizer = localizer;
        }
        /// <summary>
        /// Returns the argument object itself after the repository call, not a record read back
        /// from storage.
        /// </summary>
        public Country Create(Country country)
        {
            _logger.LogDebug("enter in: Country Create(Country country)");
            _logger.LogDebug("country: [{0}]", country);

            try
            {
                _countryRepository.Create(country);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar criar Country", e);
            }

            _logger.LogDebug("exit: Country Create(Country country)");
            _logger.LogDebug("return: [{0}]", country);
            return country;
        }

        /// <summary>
        /// There is no validation step: the object goes straight to the repository, and the same
        /// instance is returned to the caller.
        /// </summary>
        public Country Update(Country country)
        {
            _logger.LogDebug("enter in: Country Update(Country country)");
            _logger.LogDebug("country: [{0}]", country);
            try
            {
                _countryRepository.Update(country);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar atualizar Device", e);
            }

            _logger.LogDebug("exit: Device Update(Device device)");
            _logger.LogDebug("return: [{0}]", country);
            return country;
        }

        /// <summary>
        /// The id here is a long, whereas the classification services use int ids. What happens for
        /// a missing record is left to the repository.
        /// </summary>
        public Country GetById(long id)
        {
            _logger.LogDebug("enter in: Country GetById(long id)");
            _logger.LogDebug("id: [{0}]", id);

            Country country;

            try
            {
                country = _countryRepository.GetById(id);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar obter country", e);
            }

            _logger.LogDebug("exit: country GetById(long id)");
            _logger.LogDebug("return: [{0}]", country);
            return country;
        }

        /// <summary>
        /// Returns the repository's full list; the contents are not logged on exit.
        /// </summary>
        public ICollection<Country> GetAll()
        {
            _logger.LogDebug("enter in: ICollection<Country> GetAll()");

            ICollection<Country> countries;

            try
            {
                countries = _countryRepository.GetAll();
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar obter lista de paises", e);
            }

            _logger.LogDebug("exit: ICollection<Country> GetAll()");

            return countries;
        }
    }
}
