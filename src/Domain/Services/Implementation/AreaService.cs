/*
 * Manages areas that each belong to a property. It validates the name and parent area, saves
 * optional georeferencing through another service, and restricts lookups and deletes to one
 * property. Create and Update share the same order: ValidateSave, which may trim the name in
 * place, then the georeferencing save, then the area write, so the georeferencing is already saved
 * when the area is written. Listing follows the paged data-table pattern, where ListDataTable
 * reads totals from List. Repository failures are rethrown as ServiceException, while validation
 * errors surface as ValidationException.
 */
using LorveNo.Domain.DTO;
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Models;
using LorveNo.Domain.Repository;
using LorveNo.Domain.Services;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;

namespace LorveNo.Domain.Services.Implementation
{
    public class AreaService : BaseService, IAreaService
    {

        #region Attributes
        private readonly ILogger _logger;
        /// <summary>
        /// Used only by Create and Update, to save an area's georeferencing before the area itself.
        /// </summary>
        private readonly IGeoreferencingService _georeferencingService;
        private readonly IAreaRepository _areaRepository;
        private readonly IStringLocalizer<ServiceResource> _localizer;
        private readonly IAuditLogRepository _auditLogRepository;
        
        #endregion
        
        
        public AreaService(ILogger<AreaService> logger,
                            IAreaRepository areaRepository,
                            IGeoreferencingService georeferencingService,
                            IStringLocalizer<ServiceResource> localizer,
                            IAuditLogRepository auditLogRepository)
        {
            _logger = logger;
            _areaRepository = areaRepository;
            _georeferencingService = georeferencingService;
            _localizer = localizer;
            _auditLogRepository = auditLogRepository;
        }
        
        /// <summary>
        /// A validation failure stops the method before anything is saved, either georeferencing or
        /// area.
        /// </summary>
        public Area Create(Area area)
        {
            _logger.LogDebug("enter in: Area Create(Area area)");
            _logger.LogDebug("area: [{0}]", area);
            ValidateSave(area);
            // Georeferencing is optional. The save call sits outside the try, so any exception it
            // throws reaches the caller unwrapped.
            if (area.Georeferencing != null)
                _georeferencingService.Save(area.Georeferencing);

            try
            {
                _areaRepository.Create(area);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar criar Area", e);
            }

            _logger.LogDebug("exit: Area Create(Area area)");
            _logger.LogDebug("return: [{0}]", area);
            return area;
        }

        /// <summary>
        /// Mirrors Create: validate, save the georeferencing if present, then update the area and
        /// return the same instance.
        /// </summary>
        public Area Update(Area area)
        {
            _logger.LogDebug("enter in: Area Update(Area area)");
            _logger.LogDebug("area: [{0}]", area);
            ValidateSave(area);
            if (area.Georeferencing != null)
                _georeferencingService.Save(area.Georeferencing);
            try
            {
                _areaRepository.Update(area);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar atualizar Area", e);
            }
            
            _logger.LogDebug("exit: Area Update(Area area)");
            _logger.LogDebug("return: [{0}]", area);
            return area;
        }

        /// <summary>
        /// The lookup is restricted to propertyId, so only an area of that property can be deleted.
        /// If no match is found, the method returns without error and without deleting anything.
        /// </summary>
        public void Delete(long id, long propertyId)
        {
            _logger.LogDebug("enter in: void Delete(int id, long propertyId)");
            _logger.LogDebug("id: [{0}]", id);
            _logger.LogDebug("propertyId: [{0}]", propertyId);

            try
            {
                if (_areaRepository.GetById(id, propertyId) != null)
                    _areaRepository.Delete(id);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar excluir Area", e);
            }

            _logger.LogDebug("exit: void Delete(int id, long propertyId)");
            _logger.LogDebug("return: [{0}]", id);
        }

        /// <summary>
        /// Both ids are passed to the repository, so an area that belongs to a different property
        /// is not matched.
        /// </summary>
        public Area GetById(long id, long propertyId)
        {
            _logger.LogDebug("enter in: Area GetById(long id, long propertyId)");
            _logger.LogDebug("id: [{0}]", id);
            _logger.LogDebug("propertyId: [{0}]", propertyId);

            Area area;
            try
            {
                area = _areaRepository.GetById(id, propertyId);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar obter Area", e);
            }

            _logger.LogDebug("exit: Area GetById(long id, long propertyId)");
            _logger.LogDebug("return: [{0}]", area);
            return area;
        }

        public ICollection<Area> GetAll(long propertyId)
        {
            _logger.LogDebug("enter in: ICollection<Area> GetAll(long propertyId)");
            _logger.LogDebug("propertyId: [{0}]", propertyId);

            ICollection<Area> areas;
            try
            {
                areas = _areaRepository.GetAll(propertyId);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar obter lista de &Aacute;reas", e);
            }
            _logger.LogDebug("exit: ICollection<Area> GetAll(long propertyId)");
            return areas;
        }

        /// <summary>
        /// levelBase is passed to the repository unchanged; which areas count as base level is
        /// decided there.
        /// </summary>
        public ICollection<Area> GetAllByLevel(long propertyId, bool levelBase)
        {
            _logger.LogDebug("enter in: ICollection<Area> GetAllByLevel(long propertyId, bool levelBase)");
            _logger.LogDebug("propertyId: [{0}]", propertyId);
            _logger.LogDebug("levelBase: [{0}]", levelBase);

            ICollection<Area> areas;
            try
            {
                areas = _areaRepository.GetAllByLevel(propertyId, levelBase);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar obter lista de &Aacute;reas", e);
            }
            _logger.LogDebug("exit: ICollection<Area> GetAll(long propertyId, bool levelBase)");
            return areas;
        }

        /// <summary>
        /// The empty list is always replaced by the repository result or abandoned when the
        /// exception is rethrown.
        /// </summary>
        public ICollection<Area> List(string search, int lenght, long start, long propertyId)
        {
            _logger.LogDebug("enter in: Area List(string search, int lenght, long start, long propertyId)");
            _logger.LogDebug("search: [{0}]", search);
            _logger.LogDebug("lenght: [{0}]", lenght);
            _logger.LogDebug("start: [{0}]", start);
            _logger.LogDebug("propertyId: [{0}]", propertyId);

            ICollection<Area> areas = new List<Area>();
            try
            {
                areas = _areaRepository.List(search, lenght, start, propertyId);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar listar Area", e);
            }

            _logger.LogDebug("exit: ICollection<Area> List(string search, int lenght, long start, long propertyId)");
            _logger.LogDebug("return: [{0}]", areas);
            return areas;
        }

        /// <summary>
        /// Same scheme as the other data-table listings, limited to one property. Draw is echoed
        /// back, and zero Length is rejected because it is the divisor of the page count.
        /// </summary>
        public DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest, long propertyId)
        {
            _logger.LogDebug("enter in: DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest)");
            _logger.LogDebug("dtRequest: [{0}]", dtRequest);
            _logger.LogDebug("propertyId: [{0}]", propertyId);

            DataTableResponseDTO datatable = new DataTableResponseDTO() { Draw = dtRequest.Draw};
            if (dtRequest.Length == 0)
                throw new ValidationException(_localizer["DataTable.LengthShouldBeGreaterThanZero"]);
            
            try
            {
                datatable.Data = List(dtRequest.Search, dtRequest.Length, dtRequest.Start, propertyId);

                // The cast requires the repository to return a List<Area>. The Count of the first
                // row supplies the total number of matching areas, not the number of rows on this
                // page.
                if (datatable.Data != null && ((List<Area>)datatable.Data).Count > 0)
                {
                    datatable.RecordsFiltered = ((List<Area>)datatable.Data)[0].Count;
                }
                else
                {
                    datatable.RecordsFiltered = 0;
                }
                
                // Example: RecordsFiltered 41 and Length 20 gives 41 / 20 = 2.05, which rounds up
                // to 3 pages; 0 records gives 0 pages.
                datatable.PagesTotal = Convert.ToInt32(Math.Ceiling(
                    (double) datatable.RecordsFiltered / (double) dtRequest.Length));
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar listar Area", e);
            }
            
            _logger.LogDebug("exit: DataTableResponse ListDataTable(DataTableRequest dtRequest)");
            _logger.LogDebug("return: [{0}]", datatable);
            return datatable;
        }
        
        
        /// <summary>
        /// Rules enforced before save: the name must be non-empty and unique within the property,
        /// and a parent area must be neither the area itself, nor an area whose own parent is this
        /// area, nor an area of another property.
        /// </summary>
        private void ValidateSave(Area area)
        {
            // Only null and "" are rejected here. A name of spaces passes this check and becomes
            // "" after the trim below.
            if (String.IsNullOrEmpty(area.Name))
                throw new ValidationException(_localizer["Area.NameEmpty"]);
            
            // The trim changes the caller's object, so both the uniqueness lookup and the saved
            // value use the trimmed name; for example, "  Pasto 1 " is stored as "Pasto 1".
            area.Name = area.Name.Trim();
            
            // Requires area.Property and area.Property.Account to be set; otherwise this line
            // throws NullReferenceException.
            var areaName = _areaRepository
                .GetByName(area.Name, area.Property.Account.Id, area.Property.Id);
            
            // A match with the same Id is the area being updated finding itself, so it is not a
            // conflict. For a new area, the Id presumably differs from any stored one, so any
            // match with the same property is rejected.
            if (areaName != null && areaName.Id != area.Id && areaName.Property.Id == area.Property.Id)
                throw new ValidationException(_localizer["Area.NameAlreadyUsed"]);
            
            if (area.AreaFather != null)
            {
                // The parent is loaded limited to this area's property and then dereferenced below
                // without a null check.
                Area areaFather = _areaRepository.GetById(area.AreaFather.Id, area.Property.Id);
                // Rejects the case where the chosen parent already has this area as its own
                // parent. For example, if B's parent is A, then A cannot take B as its parent.
                if (areaFather.AreaFather != null && areaFather.AreaFather.Id == area.Id)
                    throw new ValidationException(_localizer["Area.FatherHerFather"]);

                if (area.Id == area.AreaFather.Id)
                    throw new ValidationException(_localizer["Area.FatherHimself"]);

                // The parent must belong to the same property as the child.
                if (area.Property.Id != areaFather.Property.Id)
                    throw new ValidationException(_localizer["Area.FatherAnotherProperty"]);
            }
        }
    }
}
