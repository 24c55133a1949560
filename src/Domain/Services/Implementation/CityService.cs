/*
 * Thin service over the city repository that provides update, lookup by id, the full list, and the
 * list for one state. Every method logs entry and exit at debug level and rethrows
 * RepositoryException as ServiceException, keeping the original as its inner exception. Nothing is
 * validated or transformed here; values pass between the caller and the repository unchanged. The
 * class has no create or delete operation.
 */
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Models;
using LorveNo.Domain.Repository;
using LorveNo.Domain.Services;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;

namespace LorveNo.Domain.Services.Implementation
{
    public class CityService : BaseService, ICityService
    {

        #region Attributes
        private readonly ILogger _logger;
        private readonly ICityRepository _cityRepository;
        private readonly IStringLocalizer<ServiceResource> _localizer;
        #endregion

        public CityService(
            ILogger<CityService> logger,
            ICityRepository cityRepository,
            IStringLocalizer<ServiceResource> localizer)
        {
            _logger = logger;
            _cityRepository = cityRepository;
            _localizer = localizer;
        }

        /// <summary>
        /// The city goes straight to the repository with no validation, and the same instance is
        /// returned afterwards.
        /// </summary>
        public City Update(City city)
        {
            _logger.LogDebug("enter in: City Update(City city)");
            _logger.LogDebug("city: [{0}]", city);

            try
            {
                _cityRepository.Update(city);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar atualizar City", e);
            }

            _logger.LogDebug("exit: City Update(City city)");
            _logger.LogDebug("return: [{0}]", city);
            return city;
        }

        /// <summary>
        /// No null check is made, so callers receive whatever the repository returns for an unknown
        /// id.
        /// </summary>
        public City GetById(long id)
        {
            _logger.LogDebug("enter in: City GetById(long id)");
            _logger.LogDebug("id: [{0}]", id);

            City city;
            try
            {
                city = _cityRepository.GetById(id);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar obter state", e);
            }

            _logger.LogDebug("exit: state City GetById(long id)");
            _logger.LogDebug("return: [{0}]", city);
            return city;
        }

        /// <summary>
        /// The repository collection is returned as is, with no sorting or filtering here.
        /// </summary>
        public ICollection<City> GetAll()
        {
            _logger.LogDebug("enter in: ICollection<City> GetAll()");

            ICollection<City> cities;
            try
            {

                cities = _cityRepository.GetAll();
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar obter lista de cidades", e);
            }
            _logger.LogDebug("exit: ICollection<City> GetAll()");
            return cities;
        }

        /// <summary>
        /// stateId is passed to the repository unchanged; filtering by state happens there.
        /// </summary>
        public ICollection<City> GetAllByState(long stateId)
        {
            _logger.LogDebug("enter in: ICollection<City> GetAllByState(long stateId)");

            ICollection<City> cities;

            try
            {
                cities = _cityRepository.GetAllByState(stateId);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar obter lista de cidades", e);
            }

            _logger.LogDebug("exit: ICollection<City> GetAll()");
            return cities;
        }
    }
}
