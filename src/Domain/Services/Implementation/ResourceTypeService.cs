/*
 * Reads resource types through the injected repository for callers in the service layer. Each
 * public method logs its arguments and result at debug level, makes one repository call, and
 * rethrows any RepositoryException as a ServiceException with the original kept as the inner
 * exception, so callers handle only service-level errors. The class keeps no state besides its
 * injected dependencies.
 */
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Repository;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;

namespace LorveNo.Domain.Services.Implementation
{
    public class ResourceTypeService : BaseService, IResourceTypeService
    {
        private readonly ILogger _logger;
        private readonly IResourceTypeRepository _resourceTypeRepository;
        private readonly IStringLocalizer<ServiceResource> _localizer;

        public ResourceTypeService(ILogger<ResourceTypeService> logger,
                                   IResourceTypeRepository resourceTypeRepository,
                                   IStringLocalizer<ServiceResource> localizer)
        {
            _logger = logger;
            _resourceTypeRepository = resourceTypeRepository;
            _localizer = localizer;
        }

        /// <summary>
        /// Get resource type by id
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public Models.ResourceType GetById(int id)
        {
            // enter in
            _logger.LogDebug("enter in: ResourceType GetById(int id)");
            // add param in logger
            _logger.LogDebug("id: [{0}]", id);

            // Left unassigned on purpose: the catch block always throws, so the compiler accepts
            // the later return as definitely assigned.
            Models.ResourceType resourceTypeResult;
            try
            {
                // There is no null check here, so whatever the repository returns, including null
                // when no row matches, reaches the caller unchanged.
                resourceTypeResult = _resourceTypeRepository.GetById(id);

            }
            catch (RepositoryException e)
            {
                // error on get resource type from database, then throw exception to up layer
                throw new ServiceException("Erro ao tentar obter ResourceType", e);
            }

            // exit
            _logger.LogDebug("exit: ResourceType GetById(int id)");
            // return value
            _logger.LogDebug("return: [{0}]", resourceTypeResult);

            return resourceTypeResult;
        }

        /// <summary>
        /// Get all resource Types
        /// </summary>
        /// <param name="accountId"></param>
        /// <returns></returns>
        public ICollection<Models.ResourceType> GetAll(long accountId)
        {
            // enter in
            _logger.LogDebug("enter in: ICollection<ResourceType> GetAll()");

            // On success the repository's collection replaces this empty list; on failure the
            // method throws, so callers never receive the empty list.
            ICollection<Models.ResourceType> resultCollection = new List<Models.ResourceType>();

            try
            {
                // The account id is passed straight through, so any scoping of types by account
                // happens inside the repository.
                resultCollection = _resourceTypeRepository.GetAll(accountId);

            }
            catch (RepositoryException e)
            {
                // Only RepositoryException is wrapped; any other exception type propagates to the
                // caller unchanged.
                throw new ServiceException("Erro ao tentar listar Tipo de Recurso", e);
            }

            // exit
            _logger.LogDebug("exit: ICollection<ResourceType> GetAll()");
            // return value
            _logger.LogDebug("return: [{0}]", resultCollection);

            return resultCollection;
        }
    }
}
