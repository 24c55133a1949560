using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Repository;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;

namespace LorveNo.Domain.Services.Implementation
{
    /// <summary>
    /// Service for states. Updates are stored without validation, and reads go straight to the
    /// repository.
    /// </summary>
    public class StateService : BaseService, IStateService
    {
        private readonly ILogger _logger;
        private readonly IStateRepository _stateRepository;    
        private readonly IStringLocalizer<ServiceResource> _localizer;

        public StateService(ILogger<StateService> logger,
                                  IStateRepository stateRepository,
                                  IStringLocalizer<ServiceResource> localizer)
        {
            _logger = logger;
            _stateRepository = stateRepository;
            _localizer = localizer;

        }

        /// <summary>
        /// Update a state in database
        /// </summary>
        /// <param name="state"></param>
        /// <returns></returns>
        public Models.State Update(Models.State state)
        {
            // enter in
            _logger.LogDebug("enter in: State Update(State state)");
            // add param in logger
            _logger.LogDebug("state: [{0}]", state);

            try
            {
                _stateRepository.Update(state);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar atualizar State", e);
            }
            // exit
            _logger.LogDebug("exit: State Update(State state)");
            // add return value in logger
            _logger.LogDebug("return: [{0}]", state);

            return state;
        }

        /// <summary>
        /// Get state by id
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public Models.State GetById(long id)
        {
            // enter in
            _logger.LogDebug("enter in: State GetById(long id)");
            // add param in logger
            _logger.LogDebug("id: [{0}]", id);

            Models.State result;
            try
            {
                result = _stateRepository.GetById(id);

            }
            catch (RepositoryException e)
            {
                // error on get State from database, then throw exception to up layer
                throw new ServiceException("Erro ao tentar obter state", e);
            }

            // exit 
            _logger.LogDebug("exit: state GetById(long id)");
            // return value
            _logger.LogDebug("return: [{0}]", result);

            return result;
        }

        /// <summary>
        /// Get all states in database
        /// </summary>
        /// <returns></returns>
        public ICollection<Models.State> GetAll()
        {
            // enter in
            _logger.LogDebug("enter in: ICollection<State> GetAll()");

            ICollection<Models.State> states;
            try
            {
                states = _stateRepository.GetAll();
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar obter lista de estados", e);
            }

            // exit
            _logger.LogDebug("exit: ICollection<State> GetAll()");

            return states;
        }

        /// <summary>
        /// Get all states by country on database
        /// </summary>
        /// <param name="countryId"></param>
        /// <returns></returns>
        public ICollection<Models.State> GetAllByCountry(long countryId)
        {
            // enter in
            _logger.LogDebug("enter in: ICollection<State> GetAllByCountry(long countryId)");

            ICollection<Models.State> states;
            try
            {
                states = _stateRepository.GetAllByCountry(countryId);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar obter lista de estados", e);
            }

            // exit
            _logger.LogDebug("exit: ICollection<State> GetAll()");

            return states;
        }
    }
}
