using LorveNo.Domain.DTO;
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Models;
using LorveNo.Domain.Repository;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;

namespace LorveNo.Domain.Services.Implementation
{
    /// <summary>
    /// Service for an account's resources. Validates input, delegates storage to the repositories
    /// and rethrows any RepositoryException as a ServiceException, keeping the original as the
    /// inner exception.
    /// </summary>
    public class ResourceService : BaseService, IResourceService
    {
        private readonly ILogger _logger;
        private readonly IResourceRepository _resourceRepository;
        private readonly IResourceTypeRepository _resourceTypeRepository;
        private readonly IStringLocalizer<ServiceResource> _localizer;

        public ResourceService(ILogger<ResourceService> logger,
                               IResourceRepository resourceRepository,
                               IResourceTypeRepository resourceTypeRepository,
                               IStringLocalizer<ServiceResource> localizer)
        {
            _logger = logger;
            _resourceRepository = resourceRepository;
            _resourceTypeRepository = resourceTypeRepository;
            _localizer = localizer;
        }

        /// <summary>
        /// Method to create new resource
        /// </summary>
        /// <param name="resource">resource to create</param>
        /// <param name="accountId">account id</param>
        /// <returns>return resource created</returns>
        public Models.Resource Create(Models.Resource resource, long accountId)
        {
            // enter in
            _logger.LogDebug("enter in: resource Create(resource resource, long accountId)");
            // add param in logger
            _logger.LogDebug("resource: [{0}]", resource);

            // validate data values of resources (name unique?)
            ValidateSave(resource, accountId);

            // The insert happens only after every validation rule has passed, so nothing is
            // written for a rejected resource.
            try
            {
                // insert resource on database
                _resourceRepository.Create(resource);

            }
            catch (RepositoryException e)
            {
                // error on create resource on database, then throw exception to up layer
                throw new ServiceException("Erro ao tentar criar Modelo de Recursos", e);
            }

            // exit with resource created successful on database
            _logger.LogDebug("exit: resource Create(resource resource, long accountId)");
            // return value
            _logger.LogDebug("return: [{0}]", resource);
            return resource;
        }


        /// <summary>
        /// Method to update existing resource in database
        /// </summary>
        /// <param name="resource"></param>
        /// <param name="accountId"></param>
        /// <returns></returns>
        public Models.Resource Update(Models.Resource resource, long accountId)
        {
            // enter in
            _logger.LogDebug("enter in: resource Update(resource resource, long accountId)");
            // add param in logger
            _logger.LogDebug("resource: [{0}]", resource);

            // validate data values of resources (name unique?)
            ValidateSave(resource, accountId);

            // Reached only when validation passed. The object stored is the one ValidateSave
            // changed: trimmed name and stored resource type.
            try
            {
                // update resource on database
                _resourceRepository.Update(resource);

            }
            catch (RepositoryException e)
            {
                // error on update resource on database, then throw exception to up layer
                throw new ServiceException("Erro ao tentar atualizar Modelo de Recurso", e);
            }

            // exit with resource updated successful on database
            _logger.LogDebug("exit: resource Create(resource resource, long accountId)");
            // return value
            _logger.LogDebug("return: [{0}]", resource);
            return resource;
        }

        /// <summary>
        /// Get resource by id
        /// </summary>
        /// <param name="id"></param>
        /// <param name="accountId"></param>
        /// <returns></returns>
        public Models.Resource GetById(long id, long accountId)
        {
            // enter in
            _logger.LogDebug("enter in: resource GetById(long id, long account)");
            // add param in logger
            _logger.LogDebug("id: [{0}]", id);
            _logger.LogDebug("account: [{0}]", accountId);

            Models.Resource resourceResult;
            try
            {
                resourceResult = _resourceRepository.GetById(id, accountId);

            }
            catch (RepositoryException e)
            {
                // error on get resource from database, then throw exception to up layer
                throw new ServiceException("Erro ao tentar obter Modelo de Recursos", e);
            }

            // exit
            _logger.LogDebug("exit: resource GetById(long id, long account)");
            // return value
            _logger.LogDebug("return: [{0}]", resourceResult);
            return resourceResult;
        }

        /// <summary>
        /// Get all resources of account
        /// </summary>
        /// <param name="accountId"></param>
        /// <returns></returns>
        public ICollection<Models.Resource> GetAll(long accountId)
        {
            // enter in
            _logger.LogDebug("enter in: ICollection<resource> GetAll(long accountId)");
            // add param in logger
            _logger.LogDebug("accountId: [{0}]", accountId);

            ICollection<Models.Resource> resourceCollection;
            try
            {
                resourceCollection = _resourceRepository.GetAll(accountId);

            }
            catch (RepositoryException e)
            {
                // error on get resources from database, then throw exception to up layer
                throw new ServiceException("Erro ao tentar obter Modelo de Recursos", e);
            }

            // exit
            _logger.LogDebug("exit: resource GetById(long account)");
            // return value
            _logger.LogDebug("return: [{0}]", resourceCollection);
            return resourceCollection;
        }

        /// <summary>
        /// Get all resource with filters (searchkey, registers length start at control register) and accountId
        /// </summary>
        /// <param name="search"> searchKey to find </param>
        /// <param name="lenght"> limit of rows in result query </param>
        /// <param name="start"> offset results </param>
        /// <returns>ICollection<resource></returns>
        public ICollection<Models.Resource> List(string search, int lenght, long start, long accountId)
        {
            // enter in
            _logger.LogDebug("enter in: resource List(string search, int lenght, long start)");
            // add param in logger
            _logger.LogDebug("search: [{0}]", search);
            _logger.LogDebug("lenght: [{0}]", lenght);
            _logger.LogDebug("start: [{0}]", start);
            _logger.LogDebug("accountId: [{0}]", accountId);
            // prepare result
            ICollection<Models.Resource> result = new List<Models.Resource>();
            try
            {
                result = _resourceRepository.List(search, lenght, start, accountId);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar listar Modelo de Recursos", e);
            }
            // exit
            _logger.LogDebug("exit: ICollection<resource> List(string search, int lenght, long start)");
            // add return value in logger
            _logger.LogDebug("return: [{0}]", result);

            return result;
        }

        /// <summary>
        /// Get all dataTable resource with filters (searchkey, registers length start at control register) and accountId
        /// </summary>
        /// <param name="dtRequest"></param>
        /// <returns></returns>
        public DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest, long accountId)
        {
            // enter in
            _logger.LogDebug("enter in: DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest, long accountId)");
            // add param in logger
            _logger.LogDebug("dtRequest: [{0}]", dtRequest);
            // prepare result
            DataTableResponseDTO result = new DataTableResponseDTO();
            result.Draw = dtRequest.Draw;

            // a length of zero is not allowed
            if (dtRequest.Length == 0)
            {
                throw new ValidationException(_localizer["DataTable.LengthShouldBeGreaterThanZero"]);
            }

            try
            {
                result.Data = List(dtRequest.Search, dtRequest.Length, dtRequest.Start, accountId);

                // if contain any register,then get value of totalfiltered rows
                if (result.Data != null && ((List<Models.Resource>)result.Data).Count > 0)
                {
                    result.RecordsFiltered = ((List<Models.Resource>)result.Data)[0].Count;
                }
                else
                {
                    result.RecordsFiltered = 0;
                }

                // Pages are rounded up. For example, 45 filtered rows with a length of 10 gives 45
                // / 10 = 4.5, which becomes 5 pages.
                result.PagesTotal = Convert.ToInt32(Math.Ceiling(((double)result.RecordsFiltered / dtRequest.Length)));
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar listar Modelo de Recursos", e);
            }
            // exit
            _logger.LogDebug("exit: DataTableResponse ListDataTable(DataTableRequest dtRequest, long accountId)");
            // add return value in logger
            _logger.LogDebug("return: [{0}]", result);

            return result;
        }

        /// <summary>
        /// Delete existing resource
        /// </summary>
        /// <param name="id">resource id</param>
        public void Delete(long id)
        {
            // enter in
            _logger.LogDebug("enter in: void Delete(int id)");
            // add param in logger
            _logger.LogDebug("id: [{0}]", id);

            try
            {
                _resourceRepository.Delete(id);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar excluir Modelo de Recursos", e);
            }
            // exit
            _logger.LogDebug("exit: void Delete(int id)");
            // add return value in logger
            _logger.LogDebug("return: [{0}]", id);
        }


        /// <summary>
        /// Validate save or update resource
        /// </summary>
        /// <param name="resource"></param>
        /// <param name="accountId"></param>
        private void ValidateSave(Models.Resource resource, long accountId)
        {
            // The name is trimmed first, so the length limit and the uniqueness lookup both use
            // the stored form. A name of 255 characters plus surrounding spaces is accepted.
            resource.Name = resource.Name.Trim();

            if (resource.Name.Length > 255)
            {
                throw new ValidationException(_localizer["resource.NameGreaterThan255Char"]);
            }
            // Zero is allowed for every dimension and for capacity. Only negative values are
            // rejected.
            if(resource.Depth < 0) 
            {
                throw new ValidationException(_localizer["resource.DepthNegative"]);   
            }
            if(resource.Heigth < 0) 
            {
                throw new ValidationException(_localizer["resource.HeigthNegative"]);
            }
            if(resource.Width < 0)
            {
                throw new ValidationException(_localizer["resource.WidthNegative"]);
            }
            if(resource.Capacity < 0)
            {
                throw new ValidationException(_localizer["resource.CapacityNegative"]);
            }
            // The type given on input is only used for its Id. It is replaced by the stored type,
            // so any other fields sent by the caller are discarded.
            ResourceType resourceType = _resourceTypeRepository.GetById(resource.ResourceType.Id);
            if(resourceType == null)
            {
                throw new ValidationException(_localizer["resource.ResourceTypeNotFound"]);
            }
            resource.ResourceType = resourceType;

            Models.Resource dbResource = _resourceRepository.GetByName(resource.Name, accountId);

            // Names are compared without regard to case, and the stored name is trimmed before
            // comparing. "Pen A" clashes with "pen a". A match with the resource's own Id is not a
            // clash.
            if (
                dbResource != null &&
                resource.Name.ToLower().Equals(dbResource.Name.Trim().ToLower())
                && resource.Id != dbResource.Id
                )
            {
                throw new ValidationException(_localizer["resource.NameAlreadyUsed"]);
            }           
        }
    }
}
