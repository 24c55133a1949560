/*
 * Manages the calendar events of a property: it creates and changes events, deletes them and
 * cancels single days. Each method is a thin layer over the repositories that turns a
 * RepositoryException into a ServiceException. An event owns one EventDay per calendar day from
 * StartDate to EndDate; Create builds these days and Update adds newly covered ones. ValidateSave
 * runs before either: it clears the Lot or Animal that the InputType doesn't use, and it swaps in
 * an EventDrug or EventSupplement when the stored EventType says so. Delete and CancelEventDay
 * read the affected task events before changing anything, then write one Deleted history record
 * per task event under the acting user.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using LorveNo.Domain.DTO;
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Models;
using LorveNo.Domain.Repository;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.AspNetCore.Mvc.Rendering;
using System.Resources;
using System.IO;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using LorveNo.Domain.Enums;

namespace LorveNo.Domain.Services.Implementation
{
    public class EventService : BaseService, IEventService
    {
        private readonly ILogger _logger;

        private readonly IEventRepository _eventRepository;

        private readonly IEventDayRepository _eventDayRepository;

        private readonly IUserRepository _userRepository;
        private readonly IEventTypeRepository _eventTypeRepository;
        private readonly ITaskEventRepository _taskEventRepository;
        private readonly IHistoryTaskEventRepository _historyTaskEventRepository;
        /// <summary>
        /// Supplies the message of each ValidationException, looked up by keys such as
        /// Event.NotFound and Event.StartDateGreaterThanEnd.
        /// </summary>
        private readonly IStringLocalizer<ServiceResource> _localizer;

        public EventService(ILogger<EventService> logger, IEventRepository eventRepository, IEventDayRepository eventDayRepository, IUserRepository userRepository, IStringLocalizer<ServiceResource> localizer, IEventTypeRepository eventTypeRepository, ITaskEventRepository taskEventRepository, IHistoryTaskEventRepository historyTaskEventRepository)
        {
            _logger                  = logger;
            _eventRepository         = eventRepository;
            _eventDayRepository      = eventDayRepository;
            _userRepository          = userRepository;
            _localizer               = localizer;
            _eventTypeRepository     = eventTypeRepository;
            _taskEventRepository     = taskEventRepository;
            _historyTaskEventRepository = historyTaskEventRepository;
        }

        /// <summary>
        /// Returns the object that ValidateSave produced, which for drug or supplement types is a
        /// new EventDrug or EventSupplement rather than eventtParam, so callers must use the return
        /// value. Validation runs before the try, so its failures escape unwrapped. The owner comes
        /// from a username lookup, not from the passed User object.
        /// </summary>
        public Event Create(Event eventtParam, User user)
        {
            _logger.LogDebug("enter in: Event Create(Event eventt)");
            _logger.LogDebug("eventt: [{0}]", eventtParam);

            Event eventt = ValidateSave(eventtParam);
            try
            {
                eventt.Owner      = _userRepository.GetByUsername(user.Username);
                // Builds one EventDay per calendar day, both ends included: StartDate 1 March and
                // EndDate 3 March give days for the 1st, 2nd and 3rd. AddDays keeps the time of
                // day, so each day carries StartDate's time. A null EndDate makes the lifted
                // comparison false, so no days are built.
                DateTime startDay = eventt.StartDate;
                eventt.EventDay = new List<EventDay>();
                while(startDay <= eventt.EndDate)
                {
                    EventDay eventDay = new EventDay{Date = startDay, Event = eventt};
                    startDay = startDay.AddDays(1);
                    eventt.EventDay.Add(eventDay);
                }

                // The instance the repository returns replaces the local one and is what the
                // caller receives.
                eventt = _eventRepository.Create(eventt);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar criar Evento", e);
            }
            _logger.LogDebug("exit: Event Create(Event eventt)");
            _logger.LogDebug("return: [{0}]", eventt);

            return eventt;
        }

        /// <summary>
        /// When the dates change, the EventDay list is rebuilt from scratch and holds only the days
        /// that the new range newly covers. Days the caller sent are discarded, and nothing here
        /// removes days from a shortened range.
        /// </summary>
        public Event Update(Event newEvent)
        {
             _logger.LogDebug("enter in: Event Update(Event eventt)");
             _logger.LogDebug("event: [{0}]", newEvent);
       
            // Runs for its checks and for its in-place changes to newEvent, such as clearing Lot
            // or Animal.
            ValidateSave(newEvent);
            try
            {
                // The lookup is scoped by the property id the caller sent. A null result throws a
                // ValidationException, which the RepositoryException catch below does not wrap.
                Event oldEvent    = _eventRepository.GetById(newEvent.Id, newEvent.Property.Id);
                if(oldEvent == null)
                {
                    throw new ValidationException(_localizer["Event.NotFound"]);
                }
                // Owner and property always come from the stored event, so a caller cannot move an
                // event to another owner or property through this method.
                newEvent.Owner    = oldEvent.Owner;
                newEvent.Property = oldEvent.Property;
                // When neither date changed, the EventDay list the caller sent is passed on
                // unchanged.
                if(oldEvent.StartDate != newEvent.StartDate || oldEvent.EndDate != newEvent.EndDate)
                {
                    newEvent.EventDay = new List<EventDay>();
                    if(newEvent.StartDate != newEvent.EndDate)
                    {
                        // Walks forward from the day after the old end. The range check matters
                        // when the event moves wholly later: old 1–3 moved to 10–12 walks days 4
                        // to 12 but keeps only 10, 11 and 12.
                        if(oldEvent.EndDate < newEvent.EndDate)
                        {
                            DateTime startDay = (DateTime) oldEvent.EndDate;
                            startDay          = startDay.AddDays(1);
                            while(startDay <= newEvent.EndDate)
                            {
                                EventDay ed = new EventDay{Date = startDay, Event = newEvent};
                                if(startDay >= newEvent.StartDate && startDay <= newEvent.EndDate)
                                {
                                    newEvent.EventDay.Add(ed);
                                }
                                startDay = startDay.AddDays(1);
                            }
                        }

                        // Walks backward from the day before the old start: old 10–12 moved to 1–3
                        // walks 9 down to 1 and keeps 3, 2 and 1. When both ends grow, say old 5–6
                        // to new 3–8, both loops run and the list reads 7, 8, 4, 3.
                        if(oldEvent.StartDate > newEvent.StartDate)
                        {
                            DateTime startDay = oldEvent.StartDate;
                            startDay          = startDay.AddDays(-1);
                            while(startDay >= newEvent.StartDate)
                            {
                                EventDay ed = new EventDay{Date = startDay, Event = newEvent};
                                if(startDay >= newEvent.StartDate && startDay <= newEvent.EndDate)
                                {
                                    newEvent.EventDay.Add(ed);
                                }
                                startDay = startDay.AddDays(-1);
                            }
                        }
                    } else 
                    {
                        // A new single-day range adds no days here. It goes through UpdateDate
                        // with no EventDay, and UpdateEventAndInsertDay still runs after it.
                        _eventRepository.UpdateDate(newEvent, null);
                    }
                }
                _eventRepository.UpdateEventAndInsertDay(newEvent);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar atualizar Evento", e);
            }
            _logger.LogDebug("exit: Event Create(Event event)");
            _logger.LogDebug("return: [{0}]", newEvent);
      
            return newEvent;
        }

        public void Delete(long id, long propertyId, string username)
        {
            _logger.LogDebug("enter in: Delete(long id, long propertyId, string username)");
            _logger.LogDebug("id: [{0}]", id);
            _logger.LogDebug("propertyId: [{0}]", propertyId);
            _logger.LogDebug("username: [{0}]", username);

            try
            {
                // Task events are fetched with the event id in the second argument, before the
                // delete, so they can still be found. If the delete throws, no history is written.
                ICollection<TaskEvent> taskEvents        = _taskEventRepository.GetAll(0, id);
                User user = _userRepository.GetByUsername(username);
                _eventRepository.Delete(id, propertyId);
                HistoryTaskEvent history = null;
                // Writes one history row per task event, each marked Deleted, entered by the user
                // and pointing at the task event by id only. DateTime.Now is the local time, read
                // again for each record.
                for(int i = 0, max = taskEvents.Count; i < max; i++)
                {
                    history              = new HistoryTaskEvent();
                    history.User                   = user;
                    history.HistoryType            = HistoryTypeEnum.Task;
                    history.InputType              = InputTypeEnum.User;
                    history.TaskEvent              = new TaskEvent{Id = taskEvents.ElementAt(i).Id};
                    history.TaskEventStatus        = TaskEventStatusEnum.Deleted;
                    history.CreatedDateTime        = DateTime.Now;
                    _historyTaskEventRepository.Create(history);
                }
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar excluir Evento", e);
            }
            _logger.LogDebug("exit: Delete(long id, long propertyId, string username)");
        }
        /// <summary>
        /// Here id is an EventDay id, passed as the first argument to the task event lookup. The
        /// method removes one day in one of three ways: it deletes the whole event when the event
        /// has a single day, trims the range when the day is the first or last, and changes the
        /// day's status when it lies in the middle.
        /// </summary>
        public void CancelEventDay(long id, long propertyId, string username)
        {
            _logger.LogDebug("enter in: void CancelEventDay(long id, long propertyId, string username)");
            _logger.LogDebug("id: [{0}]", id);
            _logger.LogDebug("propertyId: [{0}]", propertyId);
            _logger.LogDebug("username: [{0}]", username);
            try
            {
                EventDay eventDay            = _eventDayRepository.GetById(id);
                ICollection<TaskEvent> taskEvents = _taskEventRepository.GetAll(id, 0);
                Event eventt = _eventRepository.GetById(eventDay.Event.Id, propertyId);
                User user    = _userRepository.GetByUsername(username);
                // A CountEventDay of 1 means cancelling this day would leave no days, so the event
                // itself is deleted.
                if(eventt.CountEventDay == 1)
                {
                    _eventRepository.Delete(eventDay.Event.Id, propertyId); 
                } else 
                {
                    bool upd = false;
                    // Equality is exact, time included. For an event of days 1–5, cancelling the
                    // 1st moves StartDate to the 2nd and cancelling the 5th moves EndDate to the
                    // 4th; either case goes to UpdateDate with the cancelled day.
                    if(eventt.StartDate.Equals(eventDay.Date))
                    {
                        eventt.StartDate = eventt.StartDate.AddDays(1);
                        upd = true;
                    }
                    if(eventt.EndDate.Equals(eventDay.Date))
                    {
                        eventt.EndDate = eventt.EndDate.Value.AddDays(-1);
                        upd = true;
                    }
                    if(upd)
                    {
                        _eventRepository.UpdateDate(eventt, eventDay);
                    } else 
                    {
                        // A middle day, such as the 3rd of 1–5, leaves the range unchanged, and
                        // only the day's status is updated.
                        _eventDayRepository.UpdateStatus(eventDay);
                    }
                }
                // Written after every branch above: one Deleted record per task event of this day,
                // as in Delete.
                HistoryTaskEvent history = null;
                for(int i = 0, max1 = taskEvents.Count; i < max1; i++)
                {
                    history              = new HistoryTaskEvent();
                    history.User                   = user;
                    history.HistoryType            = HistoryTypeEnum.Task;
                    history.InputType              = InputTypeEnum.User;
                    history.TaskEvent              = new TaskEvent{Id = taskEvents.ElementAt(i).Id};
                    history.TaskEventStatus        = TaskEventStatusEnum.Deleted;
                    history.CreatedDateTime        = DateTime.Now;
                    _historyTaskEventRepository.Create(history);
                }
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar excluir Evento", e);
            }
            _logger.LogDebug("exit: void CancelEventDay(long id, long propertyId, string username)");
        }

        public IDictionary<long, Event> List(DateTime startDate, DateTime endDate, long propertyId)
        {
            _logger.LogDebug("enter in: IDictionary<long, Event> List(DateTime startDate, DateTime endDate, long propertyId)");
            _logger.LogDebug("startDate: [{0}]", startDate);
            _logger.LogDebug("endDate: [{0}]", endDate);
            _logger.LogDebug("propertyId: [{0}]", propertyId);

            IDictionary<long, Event> eventt = new Dictionary<long, Event>();
            try
            {
                // The empty dictionary created first is replaced by the repository's result; if
                // the call throws, the method throws as well.
                eventt = _eventRepository.List(startDate, endDate, propertyId);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar listar Evento", e);
            }
            _logger.LogDebug("exit: IDictionary<long, Event> List(DateTime startDate, DateTime endDate, long propertyId)");
            _logger.LogDebug("return: [{0}]", eventt);

            return eventt;
        }

        /// <summary>
        /// Makes no not-found check, unlike Update, and returns whatever the repository gives.
        /// </summary>
        public Event GetById(long id, long propertyId)
        {
            _logger.LogDebug("enter in: Event GetById(long id, long propertyId)");
            _logger.LogDebug("id: [{0}]", id);

            Event eventt = null;
            try
            {
                eventt = _eventRepository.GetById(id, propertyId);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar obter Evento", e);
            }
            _logger.LogDebug("exit: Event GetById(long id, long propertyId)");
            _logger.LogDebug("return: [{0}]", eventt);

            return eventt;
        }

        private Event ValidateSave(Event eventt)
        {
            // Keeps only the target the InputType names: Animal input drops Lot, Lot input drops
            // Animal, and any other input type keeps both.
            if(eventt.InputType == InputTypeEnum.Animal)
            {
                eventt.Lot = null;
            } else if(eventt.InputType == InputTypeEnum.Lot)
            {
                eventt.Animal = null;
            }

            // A null EndDate makes this comparison false, so an event without an end date passes.
            if(eventt.StartDate > eventt.EndDate) {
                throw new ValidationException(_localizer["Event.StartDateGreaterThanEnd"]);
            }

            // The stored type decides, not the caller's copy. The caller's SpecificEvent is
            // overwritten to match, so the wrapped event carries the stored value. Any other value
            // returns eventt itself.
            EventType eventType = _eventTypeRepository.GetById(eventt.EventType.Id);
            Event newEvent = null;
            if(eventType.SpecificEvent == SpecificEventEnum.Drug)
            {
                eventt.EventType.SpecificEvent = SpecificEventEnum.Drug;
                newEvent             = new EventDrug(eventt);
            } else if(eventType.SpecificEvent == SpecificEventEnum.Supplement)
            {
                eventt.EventType.SpecificEvent = SpecificEventEnum.Supplement;
                newEvent             = new EventSupplement(eventt);
            } else 
            {
                newEvent = eventt;
            }
            return newEvent;
        }
    }
}
