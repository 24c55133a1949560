/*
 * Manages the event types of an account. Create and Update run ValidateSave first, which trims the
 * name, checks that it is unique and that the parent link is valid, and derives SpecificEvent from
 * the parent's FatherType; EventService later reads that value to decide whether to build a drug
 * event. Each public method wraps its own repository call, so a RepositoryException there becomes
 * a ServiceException. ListDataTable calls List and builds a paged response whose totals are taken
 * from the returned rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LorveNo.Domain.DTO;
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Models;
using LorveNo.Domain.Repository;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;

namespace LorveNo.Domain.Services.Implementation
{
    public class EventTypeService : BaseService, IEventTypeService
    {
        private readonly ILogger _logger;

        private readonly IGeoreferencingService _georeferencingService;

        private readonly IEventTypeRepository _eventTypeRepository;

        /// <summary>
        /// Supplies the message of each ValidationException, keyed by names such as
        /// EventType.NameEmpty and EventType.FatherNotFound.
        /// </summary>
        private readonly IStringLocalizer<ServiceResource> _localizer;

        public EventTypeService(ILogger<EventTypeService> logger, IEventTypeRepository eventTypeRepository, IGeoreferencingService georeferencingService, IStringLocalizer<ServiceResource> localizer)
        {
            _logger                 = logger;
            _eventTypeRepository    = eventTypeRepository;
            _georeferencingService  = georeferencingService;
            _localizer              = localizer;
        }

        public EventType Create(EventType eventType)
        {
            _logger.LogDebug("enter in: EventType Create(EventType eventType)");
            _logger.LogDebug("eventType: [{0}]", eventType);

            // Validation runs outside the try, so a RepositoryException from its lookups is not
            // wrapped. The method returns the same object it was given, with the name trimmed and
            // SpecificEvent possibly set.
            ValidateSave(eventType);
            try
            {
                _eventTypeRepository.Create(eventType);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar criar EventType", e);
            }
            _logger.LogDebug("exit: EventType Create(EventType eventType)");
            _logger.LogDebug("return: [{0}]", eventType);

            return eventType;
        }

        public EventType Update(EventType eventType)
        {
            _logger.LogDebug("enter in: EventType Update(EventType eventType)");
            _logger.LogDebug("eventType: [{0}]", eventType);

            // Same checks as Create; only the repository call differs.
            ValidateSave(eventType);
            try
            {
                _eventTypeRepository.Update(eventType);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar atualizar EventType", e);
            }
            _logger.LogDebug("exit: EventType Create(EventType eventType)");
            _logger.LogDebug("return: [{0}]", eventType);

            return eventType;
        }

        public void Delete(long id)
        {
            _logger.LogDebug("enter in: void Delete(long id)");
            _logger.LogDebug("id: [{0}]", id);

            try
            {
                _eventTypeRepository.Delete(id);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar excluir um tipo de evento", e);
            }
            _logger.LogDebug("exit: void Delete(long id)");
            _logger.LogDebug("return: [{0}]", id);
        }

        public EventType GetById(int id)
        {
            _logger.LogDebug("enter in: EventType GetById(int id)");
            _logger.LogDebug("id: [{0}]", id);

            EventType eventType;
            try
            {
                eventType = _eventTypeRepository.GetById(id);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar obter EventType", e);
            }
            _logger.LogDebug("exit: EventType GetById(int id)");
            _logger.LogDebug("return: [{0}]", eventType);

            return eventType;
        }

        public ICollection<EventType> GetAllFather(long accountId)
        {
            _logger.LogDebug("enter in: ICollection<EventType> GetAllFather()");

            ICollection<EventType> eventTypes;
            try
            {
                eventTypes = _eventTypeRepository.GetAllFather(accountId);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar obter lista de &Aacute;reas", e);
            }
            _logger.LogDebug("exit: ICollection<EventType> GetAllFather()");

            return eventTypes;
        }

        public IDictionary<long, EventType> GetAll(long accountId)
        {
            _logger.LogDebug("enter in: IDictionary<long, EventType> GetAll()");

            IDictionary<long, EventType> eventTypes;
            try
            {
                eventTypes = _eventTypeRepository.GetAll(accountId);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar obter lista de &Aacute;reas", e);
            }
            _logger.LogDebug("exit: IDictionary<long, EventType> GetAll()");

            return eventTypes;
        }

        public ICollection<EventType> List(string search, int lenght, long start, long accountId)
        {
            _logger.LogDebug("enter in: EventType List(string search, int lenght, long start)");
            _logger.LogDebug("search: [{0}]", search);
            _logger.LogDebug("lenght: [{0}]", lenght);
            _logger.LogDebug("start: [{0}]", start);

            ICollection<EventType>  eventTypes = new List<EventType>() ;
            try
            {
                eventTypes = _eventTypeRepository.List(search, lenght, start, accountId);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar listar EventType", e);
            }
            _logger.LogDebug("exit: ICollection<EventType> List(string search, int lenght, long start)");
            _logger.LogDebug("return: [{0}]", eventTypes);

            return eventTypes;
        }

        /// <summary>
        /// Draw is copied from the request into the response unchanged, and the rest of the
        /// response is filled from List.
        /// </summary>
        public DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest, long accountId)
        {
            _logger.LogDebug("enter in: DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest)");
            _logger.LogDebug("dtRequest: [{0}]", dtRequest);

            DataTableResponseDTO dataTableResponse = new DataTableResponseDTO{Draw  = dtRequest.Draw};

            // A zero length would make the page count below divide by zero, so it is rejected
            // before any query runs.
            if(dtRequest.Length == 0)
                throw new ValidationException(_localizer["DataTable.LengthShouldBeGreaterThanZero"]);

            try
            {
                dataTableResponse.Data              = List(dtRequest.Search, dtRequest.Length, dtRequest.Start, accountId);
                // Each row carries the total number of matches in Count, so the first row supplies
                // RecordsFiltered. The cast requires the repository to return a List<EventType>,
                // and a null or empty page gives 0.
                if(dataTableResponse.Data != null && ((List<EventType>) dataTableResponse.Data).Count > 0)
                {
                    dataTableResponse.RecordsFiltered = ((List<EventType>) dataTableResponse.Data)[0].Count;
                } else 
                {
                    dataTableResponse.RecordsFiltered = 0;
                }

                // Rounds up: 45 matches at length 10 give 4.5 and so 5 pages, and 0 matches give 0
                // pages.
                dataTableResponse.PagesTotal = Convert.ToInt32(Math.Ceiling((double)dataTableResponse.RecordsFiltered / dtRequest.Length));
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar listar EventType", e);
            }

            _logger.LogDebug("exit: DataTableResponse ListDataTable(DataTableRequest dtRequest)");
            _logger.LogDebug("return: [{0}]", dataTableResponse);

            return dataTableResponse;
        }

        private void ValidateSave(EventType eventType)
        {
            // Null or empty names are rejected before trimming.
            if(string.IsNullOrEmpty(eventType.Name))
            {
                throw new ValidationException(_localizer["EventType.NameEmpty"]);
            }

            // Trimming before the lookup makes a name with padding spaces collide with the same
            // name stored without them.
            eventType.Name        = eventType.Name.Trim();
            // The lookup is within the type's account, so a name held in another account is not a
            // conflict. The same id is allowed so a type can be updated without renaming it.
            EventType  _eventType = _eventTypeRepository.GetByName(eventType.Name, eventType.Account.Id);
            if(_eventType != null 
                && _eventType.Id != eventType.Id
                && _eventType.Account.Id == eventType.Account.Id)
            {
                throw new ValidationException(_localizer["EventType.NameAlreadyUsed"]);
            }

            // Types without a parent skip the checks below, so their SpecificEvent stays as the
            // caller sent it.
            if(eventType.EventTypeFather != null)
            {
                EventType father   = _eventTypeRepository.GetById(eventType.EventTypeFather.Id);
                if(father == null)
                {
                    throw new ValidationException(_localizer["EventType.FatherNotFound"]);
                }
                // Catches a loop between two types: if B is given parent A while A already has
                // parent B, the save is rejected.
                if(father.EventTypeFather != null && father.EventTypeFather.Id == eventType.Id)
                {
                    throw new ValidationException(_localizer["EventType.FatherHerFather"]);
                } else if(eventType.Id == eventType.EventTypeFather.Id)
                {
                    throw new ValidationException(_localizer["EventType.FatherHimself"]);
                } else if(eventType.Account.Id != father.Account.Id && father.Account.Id > 0) 
                {
                    // A parent from another account is refused only when its account id is above
                    // zero; a parent whose account id is zero or less is accepted for any account.
                    throw new ValidationException(_localizer["EventType.FatherAnotherAccount"]);
                } 
                // A missing parent is rejected above, so this check always holds here.
                if(father != null)
                {
                    // Children of a Vaccination parent become Drug, and all others become Default,
                    // so Supplement is never set here. EventService.ValidateSave reads this value
                    // to build an EventDrug.
                    if(father.FatherType == Enums.FatherTypeEnum.Vaccination)
                    {
                        eventType.SpecificEvent = Enums.SpecificEventEnum.Drug;
                    } else 
                    {
                        eventType.SpecificEvent = Enums.SpecificEventEnum.Default;
                    }
                }
            }
        }
    }
}
