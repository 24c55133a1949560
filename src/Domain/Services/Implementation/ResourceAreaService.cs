/*
 * Validates and persists resource areas, each attached to an area of a property. Create and Update
 * run ValidateSave with the owning property's Id, store the georeferencing through the
 * georeferencing service, then write the resource area through its repository. Reads and deletes
 * go straight to the repository. ListDataTable pages the List results for a data table and takes
 * the total match count from the rows themselves. Repository exceptions are rewrapped as
 * ServiceException, and rule violations become ValidationException with localized messages.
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
    public class ResourceAreaService : BaseService, IResourceAreaService
    {
        private readonly ILogger _logger;
        private readonly IResourceAreaRepository _resourceRepository;
        /// <summary>
        /// Used only by ValidateSave to confirm that the target area exists and is a base-level
        /// area.
        /// </summary>
        private readonly IAreaRepository _areaRepository;
        private readonly IGeoreferencingService _georeferencingService;
        private readonly IStringLocalizer<ServiceResource> _localizer;

        public ResourceAreaService(ILogger<ResourceAreaService> logger, IResourceAreaRepository resourceRepository,
            IAreaRepository areaRepository, IGeoreferencingService georeferencingService,
            IStringLocalizer<ServiceResource> localizer)
        {
            _logger = logger;
            _resourceRepository = resourceRepository;
            _areaRepository = areaRepository;
            _georeferencingService = georeferencingService;
            _localizer = localizer;
        }

        public ResourceArea Create(ResourceArea resourceArea)
        {
            _logger.LogDebug("enter in: Resource Create(Resource resource)");
            _logger.LogDebug("resource: [{@resource}]", resourceArea);

            // The property Id comes from resourceArea.Area.Property, so Area and its Property must
            // be set before calling; code uniqueness is then checked within that property.
            ValidateSave(resourceArea, resourceArea.Area.Property.Id);

            // Create always saves the georeferencing as new, before the resource area itself is
            // written.
            if (resourceArea.Georeferencing != null)
            {
                _georeferencingService.Save(resourceArea.Georeferencing);
            }

            try
            {
                _resourceRepository.Create(resourceArea);
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException(@"Erro ao tentar criar Resource", ex);
            }

            _logger.LogDebug("exit: Resource Create(Resource resource)");
            _logger.LogDebug("return: [{@resource}]", resourceArea);

            return resourceArea;
        }

        public ResourceArea Update(ResourceArea resourceArea)
        {
            _logger.LogDebug("enter in: Resource Update(Resource resource)");
            _logger.LogDebug("resource: [{@resource}]", resourceArea);

            ValidateSave(resourceArea, resourceArea.Area.Property.Id);

            if (resourceArea.Georeferencing != null)
            {
                // An Id above zero marks a georeferencing that is already stored, which is updated
                // in place; an Id of zero or below is saved as new.
                if (resourceArea.Georeferencing.Id > 0)
                {
                    _georeferencingService.Update(resourceArea.Georeferencing);
                }
                else
                {
                    _georeferencingService.Save(resourceArea.Georeferencing);
                }

            }

            try
            {
                _resourceRepository.Update(resourceArea);
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException(@"Erro ao tentar atualizar ResourceArea", ex);
            }

            _logger.LogDebug("exit: Resource Update(Resource resource)");
            _logger.LogDebug("return: [{@resource}]", resourceArea);

            return resourceArea;
        }

        public ResourceArea GetById(int id)
        {
            _logger.LogDebug("enter in: Resource GetById(int id)");
            _logger.LogDebug("id: [{@id}]", id);

            ResourceArea resourceArea;

            try
            {
                resourceArea = _resourceRepository.GetById(id);
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException(@"Erro ao tentar obter Resource", ex);
            }

            _logger.LogDebug($"exit: ResourceArea GetById(int id)");
            _logger.LogDebug("return: [{@resourceArea}]", resourceArea);

            return resourceArea;
        }

        public ICollection<ResourceArea> List(string search, int lenght, long start, long propertyId)
        {
            _logger.LogDebug("enter in: Resource List(string search, int lenght, long start, long propertyId)");
            _logger.LogDebug("search: [{@search}]", search);
            _logger.LogDebug("lenght: [{@lenght}]", lenght);
            _logger.LogDebug("start: [{@start}]", start);
            _logger.LogDebug("propertyId: [{@propertyId}]", propertyId);

            ICollection<ResourceArea> areaResources = new List<ResourceArea>();

            try
            {
                // The repository result replaces the empty list, including null if that is what
                // the repository returns.
                areaResources = _resourceRepository.List(search, lenght, start, propertyId);
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException(@"Erro ao tentar listar Resource", ex);
            }

            _logger.LogDebug("exit: ICollection<Resource> List(string search, int lenght, long start)");
            _logger.LogDebug("return: [{@searchResult}]", areaResources);

            return areaResources;
        }

        public DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest, long propertyId)
        {
            _logger.LogDebug("enter in: DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest, long propertyId)");
            _logger.LogDebug("dtRequest: [{@dtRequest}]", dtRequest);
            _logger.LogDebug("propertyId: [{@propertyId}]", propertyId);

            var result = new DataTableResponseDTO();

            result.Draw = dtRequest.Draw;

            // Rejecting a zero Length up front keeps the page count below from dividing by zero.
            if (dtRequest.Length == 0)
                throw new ValidationException(_localizer["DataTable.LengthShouldBeGreaterThanZero"]);

            try
            {
                result.Data = List(dtRequest.Search, dtRequest.Length, dtRequest.Start, propertyId);

                // The total match count is read from the Count of the first returned row, so each
                // row carries the overall total instead of needing a separate count query. The
                // cast requires the repository to return a List<ResourceArea>, and an empty page
                // gives 0.
                if (result.Data != null && ((List<ResourceArea>)result.Data).Count > 0)
                {
                    result.RecordsFiltered = ((List<ResourceArea>)result.Data)[0].Count;
                }
                else
                {
                    result.RecordsFiltered = 0;
                }

                // Pages are rounded up: RecordsFiltered 41 with Length 20 gives 2.05, so 3 pages.
                result.PagesTotal = Convert.ToInt32(Math.Ceiling(((double)result.RecordsFiltered / dtRequest.Length)));
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException(@"Erro ao tentar listar ResourceArea", ex);
            }

            _logger.LogDebug("exit: DataTableResponse ListDataTable(DataTableRequest dtRequest, long propertyId)");
            _logger.LogDebug("return: [{@searchResult}]", result);

            return result;
        }

        public void Delete(int id)
        {
            _logger.LogDebug("enter in: void Delete(int id)");
            _logger.LogDebug("id: [{@id}]", id);

            try
            {
                // Removes the resource area by Id only; what happens for an unknown Id is left to
                // the repository.
                _resourceRepository.Delete(id);
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException(@"Erro ao tentar excluir ResourceArea", ex);
            }

            _logger.LogDebug("exit: void Delete(int id)");
            _logger.LogDebug("return: [{@id}]", id);
        }

        // Private methods
        private void ValidateSave(ResourceArea resourceArea, long propertyId)
        {
            //Código está vazio?
            if (String.IsNullOrEmpty(resourceArea.Code))
                throw new ValidationException(_localizer["ResourceArea.CodeEmpty"]);

            //Trim nos itens
            resourceArea.Code = resourceArea.Code.Trim();
            // The length limit applies to the trimmed code, so surrounding spaces do not count:
            // 255 characters plus trailing spaces pass, while 256 characters fail.
            if (resourceArea.Code != null && resourceArea.Code.Length > 255)
                throw new ValidationException(_localizer["ResourceArea.CodeGreaterThan255Char"]);

            //Código repetido?
            var homonymousResource = _resourceRepository.GetByCode(resourceArea.Code, propertyId);
            // A matching code within the property is accepted only if it belongs to this same
            // resource area, so an update that keeps its code passes.
            if (homonymousResource != null && homonymousResource.Id != resourceArea.Id)
                throw new ValidationException(_localizer["ResourceArea.CodeAlreadyUsed"]);

            //Area Existe? 
            var area = _areaRepository.GetById(resourceArea.Area.Id, resourceArea.Area.Property.Id);
            // The area is looked up by its Id together with the property Id, so an area from
            // another property counts as not found. A found area must also have LevelBase set, or
            // validation fails with AreaNotBase.
            if (area == null)
                throw new ValidationException(_localizer["ResourceArea.AreaNotFound"]);

            //Area Base? 
            if (!area.LevelBase)
                throw new ValidationException(_localizer["ResourceArea.AreaNotBase"]);
        }
    }
}
