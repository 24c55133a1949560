/*
 * Manages an event day's tasks and the history each change leaves behind. Create, Update,
 * UpdateTaskDone and Delete first write the task through the task repository, then add a
 * HistoryTaskEvent for the user named by username. When a task is marked done they also record the
 * drug or supplement of its event against the event's animal or lot. The read methods pass
 * repository results through, some after adding users, animals or lots to them. Repository
 * failures inside each try become ServiceException, and ValidateSave rejects bad input with
 * localized ValidationException messages.
 */
using LorveNo.Domain.DTO;
using LorveNo.Domain.DTO.Mobile;
using LorveNo.Domain.Enums;
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Models;
using LorveNo.Domain.Repository;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LorveNo.Domain.Services.Implementation
{
    /// <summary>
    /// Stateless apart from its injected dependencies, so one instance can serve calls in any
    /// order; each public method does its own lookups.
    /// </summary>
    public class TaskEventService : BaseService, ITaskEventService
    {
        private readonly ILogger _logger;
        private readonly ITaskEventRepository _taskEventRepository;
        private readonly IEventDayRepository _eventDayRepository;
        private readonly IUserRepository _userRepository;
        private readonly IAnimalService _animalService;
        private readonly ILotService _lotService;
        private readonly IHistoryDrugService _historyDrugService;
        private readonly IHistorySupplementService _historySupplementService;

        private readonly IHistoryRepository _historyRepository;
        private readonly IHistoryTaskEventRepository _historyTaskEventRepository;
        /// <summary>
        /// Resolves the message keys used by ValidateSave, such as TaskEvent.InvalidTask and
        /// TaskEvent.IntervalIsZero.
        /// </summary>
        private readonly IStringLocalizer<ServiceResource> _localizer;

        /// <summary>
        /// Stores the dependencies as given, with no null checks, so a missing one fails only when
        /// a method first uses it.
        /// </summary>
        public TaskEventService(
            ILogger<TaskEventService> logger,
            ITaskEventRepository taskEventRepository,
            IEventDayRepository eventDayRepository,
            IUserRepository userRepository,
            ILotService lotService,         
            IAnimalService animalService,
            IHistoryDrugService historyDrugService,
            IHistorySupplementService historySupplementService,
            IHistoryRepository historyRepository,
            IHistoryTaskEventRepository historyTaskEventRepository,
            IStringLocalizer<ServiceResource> localizer)
        {
            _logger = logger;
            _taskEventRepository = taskEventRepository;
            _eventDayRepository = eventDayRepository;
            _lotService = lotService;
            _animalService = animalService;
            _userRepository = userRepository;
            _localizer = localizer;
            _historyRepository = historyRepository;
            _historyTaskEventRepository = historyTaskEventRepository;
            _historyDrugService = historyDrugService;
            _historySupplementService = historySupplementService;
        }

        /// <summary>
        /// Validates, saves the task, then adds a Created history entry that points at the same
        /// task object.
        /// </summary>
        public TaskEvent Create(TaskEvent taskEvent, long propertyId, string username)
        {
            _logger.LogDebug("enter in: TaskEvent Create(TaskEvent taskEvent, long propertyId, string username)");
            _logger.LogDebug("task: [{0}]", taskEvent);
            _logger.LogDebug("propertyId: [{0}]", propertyId);
            _logger.LogDebug("username: [{0}]", username);            

            // For a new task this swaps taskEvent.EventDay for the stored event day. A
            // ValidationException is not a RepositoryException, so it reaches the caller
            // unwrapped.
            ValidateSave(taskEvent, propertyId);            

            try
            {
                _taskEventRepository.Create(taskEvent);
                // The history user is loaded by username. The history entry is written only after
                // the task itself has been saved.
                var historyTask = new HistoryTaskEvent
                {
                    User = _userRepository.GetByUsername(username),
                    HistoryType = HistoryTypeEnum.Task,
                    InputType = InputTypeEnum.User,
                    TaskEvent = taskEvent,
                    TaskEventStatus = TaskEventStatusEnum.Created,
                    CreatedDateTime = DateTime.Now
                };
                _historyTaskEventRepository.Create(historyTask);
            }
            catch (RepositoryException re)
            {
                throw new ServiceException("Erro ao tentar criar Task", re);
            }
            _logger.LogDebug("exit: Task Create(TaskEvent taskEvent, long propertyId, string username)");
            _logger.LogDebug("return: [{0}]", taskEvent);
            return taskEvent;
        }

        /// <summary>
        /// accountId is used only when the task is done, to record the drug or supplement given.
        /// </summary>
        public TaskEvent Update(TaskEvent taskEvent, long propertyId, long accountId, string username)
        {
            _logger.LogDebug("enter in: TaskEvent Update(TaskEvent taskEvent, long propertyId, string username)");
            _logger.LogDebug("taskEvent: [{0}]", taskEvent);
            _logger.LogDebug("propertyId: [{0}]", propertyId);
            _logger.LogDebug("username: [{0}]", username);

            // A nonzero Id must match a task in this property. An Id of 0 goes through the
            // new-task checks and loads the event day.
            ValidateSave(taskEvent, propertyId);            

            try
            {
                _taskEventRepository.Update(taskEvent);

                // Picks the history status from the Done flag: Done true gives Done, anything else
                // gives Updated.
                var taskEventStatus = TaskEventStatusEnum.Updated;

                if(taskEvent.Done)
                {
                    taskEventStatus = TaskEventStatusEnum.Done;
                }

                var historyTask = new HistoryTaskEvent
                {
                    User = _userRepository.GetByUsername(username),
                    HistoryType = HistoryTypeEnum.Task,
                    InputType = InputTypeEnum.User,
                    TaskEvent = taskEvent,
                    TaskEventStatus = taskEventStatus,
                    CreatedDateTime = DateTime.Now
                };
                _historyTaskEventRepository.Create(historyTask);

                // The stored Done value is not compared here, so any update saved with Done true
                // records the given drug or supplement.
                if (taskEvent.Done)
                    CreateHistoryGiven(taskEvent.Id, propertyId, accountId, username);
            }
            catch (RepositoryException re)
            {
                throw new ServiceException("Erro ao tentar atualizar TaskEvent", re);
            }

            _logger.LogDebug("exit: Task Update(TaskEvent taskEvent, long propertyId, string username)");
            _logger.LogDebug("return: [{0}]", taskEvent);
            return taskEvent;
        }

        /// <summary>
        /// Unlike Update, this skips ValidateSave. The task is marked done by id alone; propertyId
        /// is only used later, when the task is read back in CreateHistoryGiven.
        /// </summary>
        public void UpdateTaskDone(long id, long propertyId, long accountId, string username)
        {
            _logger.LogDebug("enter in: void UpdateTaskDone(long id, string username)");
            _logger.LogDebug("id: [{0}]", id);
            _logger.LogDebug("username: [{0}]", username);

            try
            {
                _taskEventRepository.UpdateTaskDone(id);

                var historyTask = new HistoryTaskEvent
                {
                    User = _userRepository.GetByUsername(username),
                    HistoryType = HistoryTypeEnum.Task,
                    InputType = InputTypeEnum.User,
                    TaskEvent = new TaskEvent() { Id = id },
                    TaskEventStatus = TaskEventStatusEnum.Done,
                    CreatedDateTime = DateTime.Now
                };
                _historyTaskEventRepository.Create(historyTask);

                // If the task cannot be read back for propertyId, CreateHistoryGiven returns
                // without recording anything.
                CreateHistoryGiven(id, propertyId, accountId, username);
            }
            catch (RepositoryException re)
            {
                throw new ServiceException("Erro ao tentar atualizar a tarefa", re);
            }

            _logger.LogDebug("exit: UpdateTaskDone(long id, string username)");
        }

        /// <summary>
        /// Deletes by id with no property check, then logs a Deleted history entry that points at
        /// the removed task's Id.
        /// </summary>
        public void Delete(long id, string username)
        {
            _logger.LogDebug("enter in: void Delete(int id, string username)");
            _logger.LogDebug("id: [{0}]", id);
            _logger.LogDebug("username: [{0}]", username);

            try
            {
                _taskEventRepository.Delete(id);

                var historyTask = new HistoryTaskEvent
                {
                    User = _userRepository.GetByUsername(username),
                    HistoryType = HistoryTypeEnum.Task,
                    InputType = InputTypeEnum.User,
                    TaskEvent = new TaskEvent() { Id = id },
                    TaskEventStatus = TaskEventStatusEnum.Deleted,
                    CreatedDateTime = DateTime.Now
                };
                _historyTaskEventRepository.Create(historyTask);

            }
            catch (RepositoryException re)
            {
                throw new ServiceException("Erro ao tentar excluir TaskEvent", re);
            }

            _logger.LogDebug("exit: void Delete(int id string username)");
            _logger.LogDebug("return: [{0}]", id);
        }

        /// <summary>
        /// The lookup is scoped to the property. Whatever the repository returns, including null,
        /// is passed back unchanged.
        /// </summary>
        public TaskEvent GetById(long id, long propertyId)
        {
            _logger.LogDebug("enter in: TaskEvent GetById(int id, long propertyId)");
            _logger.LogDebug("id: [{0}]", id);
            _logger.LogDebug("propertyId: [{0}]", propertyId);

            TaskEvent taskEvent;
            try
            {
                taskEvent = _taskEventRepository.GetById(id, propertyId);
            }
            catch (RepositoryException re)
            {
                throw new ServiceException("Erro ao tentar obter TaskEvent", re);
            }

            _logger.LogDebug("exit: TaskEvent GetById(int id, long propertyId)");
            _logger.LogDebug("return: [{0}]", taskEvent);
            return taskEvent;
        }

        /// <summary>
        /// Loads one event day with its tasks, then fills each task's Users. Returns null when the
        /// event day is not found in the property.
        /// </summary>
        public EventDay GetByEventDay(long eventDayId, long propertyId)
        {
            _logger.LogDebug("enter in: EventDay GetByEventDay(long eventDayId, long propertyId)");
            _logger.LogDebug("eventDayId: [{0}]", eventDayId);
            _logger.LogDebug("propertyId: [{0}]", propertyId);

            EventDay eventDay = null;
            long userId = 0;

            try
            {
                //obtém os eventDays com seus tasks
                eventDay = _taskEventRepository.GetByEventDay(eventDayId, propertyId);

                if (eventDay != null)
                {
                    //para cada task é buscado os users
                    for(int i = 0; i < eventDay.TaskEvent.Count; i++)
                    {
                        // Despite the variable's name, this holds the task Id, which
                        // GetAllByTaskId expects. ElementAt walks the collection each time unless
                        // it is a list.
                        userId = eventDay.TaskEvent.ElementAt(i).Id;
                        eventDay.TaskEvent.ElementAt(i).Users = _userRepository.GetAllByTaskId(userId);
                    }
                }
            }
            catch (RepositoryException re)
            {
                throw new ServiceException("Erro ao tentar obter Tarefa", re);
            }

            _logger.LogDebug("exit: EventDay GetByEventDay(long eventDayId, long propertyId)");
            return eventDay;
        }

        public ICollection<EventDay> GetByEventDay(DateTime startDate, DateTime endDate, User user, long propertyId)
        {
            _logger.LogDebug("enter in: ICollection<EventDay> GetByEventDay(DateTime startDate, DateTime endDate, User user, long propertyId)");
            _logger.LogDebug("startDate: [{0}]", startDate);
            _logger.LogDebug("endDate: [{0}]", endDate);
            _logger.LogDebug("user: [{0}]", user);
            _logger.LogDebug("propertyId: [{0}]", propertyId);

            ICollection<EventDay> eventDay = null;
            // The full user is resolved by username before the try, so an exception thrown here is
            // not wrapped in ServiceException.
            User userAll = _userRepository.GetByUsername(user.Username);

            try
            {
                eventDay = _taskEventRepository.GetByEventDay(startDate, endDate, userAll, propertyId);
            }
            catch (RepositoryException re)
            {
                throw new ServiceException("Erro ao tentar obter Tarefa", re);
            }
            _logger.LogDebug("exit: ICollection<EventDay> GetByEventDay(DateTime startDate, DateTime endDate, User user, long propertyId)");

            return eventDay;
        }

        /// <summary>
        /// Builds the mobile sync list: tasks changed since startDate, filled in with their animal
        /// or lot, followed by deletions since startDate.
        /// </summary>
        public ICollection<TaskEventAppDTO> GetByLastUpdate(DateTime startDate, User user, long propertyId, long accountId)
        {                  
            List<TaskEventAppDTO> listTaskEventApp = null;
            User userAll = _userRepository.GetByUsername(user.Username);

            try
            {
                listTaskEventApp = new List<TaskEventAppDTO>();
                listTaskEventApp.AddRange(_taskEventRepository.GetByLastUpdate(startDate, userAll, propertyId));

                foreach (TaskEventAppDTO taskEventAppDTO in listTaskEventApp)
                {                    
                    // Only Animal and Lot input types are filled in, and only when the Id is
                    // positive. For example, a Lot entry with LotId 0 is left without a Lot.
                    if (taskEventAppDTO.InputType == InputTypeEnum.Animal)
                    {                        
                        if(taskEventAppDTO.AnimalId > 0)
                            taskEventAppDTO.Animal = _animalService.GetById(taskEventAppDTO.AnimalId, accountId);
                    }
                    else if (taskEventAppDTO.InputType == InputTypeEnum.Lot)
                    {
                        if (taskEventAppDTO.LotId > 0)
                        {
                            taskEventAppDTO.Lot = _lotService.GetById(taskEventAppDTO.LotId);
                            taskEventAppDTO.Lot.Animal = _animalService.GetByLot(taskEventAppDTO.LotId, propertyId);
                        }                                 
                    }
                }

                // Deletions are appended after the loop, so they are never filled in with animals
                // or lots.
                listTaskEventApp.AddRange(_taskEventRepository.GetByLastDelete(startDate, userAll));
            }
            catch (RepositoryException re)
            {
                throw new ServiceException("Erro ao tentar obter Tarefa", re);
            }

            return listTaskEventApp;
        }

        /// <summary>
        /// Resolves the user's Id from username and returns that user's tasks as TaskUserDTOs.
        /// </summary>
        public ICollection<TaskUserDTO> GetAllbyUser(string username)
        {
            _logger.LogDebug("enter in: ICollection<TaskUserDTO> GetAllbyUserId(string username)");
            _logger.LogDebug("username: [{0}]", username);

            ICollection<TaskUserDTO> listTaskEventUser = null;
            // This lookup sits outside the try, so its repository exceptions propagate as they
            // are.
            User user = _userRepository.GetByUsername(username);

            try
            {                
                listTaskEventUser = _taskEventRepository.GetAllbyUserId(user.Id);
            }
            catch (RepositoryException re)
            {
                throw new ServiceException("Erro ao tentar obter Tarefa", re);
            }
            _logger.LogDebug("exit: ICollection<TaskUserDTO> GetAllbyUserId(string username)");

            return listTaskEventUser;
        }

        /// <summary>
        /// Records the drug or supplement of a done task's event for the event's animal or lot.
        /// </summary>
        private void CreateHistoryGiven(long taskId, long propertyId, long accountId, string username)
        {
            // Re-reads the task for the property. The null-conditional covers a missing task, but
            // EventDay is dereferenced directly, so a task read without one would throw here.
            var given = _taskEventRepository.GetById(taskId, propertyId)?.EventDay.Event;
            // Continues only for an EventDrug or EventSupplement whose input is Animal or Lot. A
            // null event fails both type tests and returns. Example: an EventDrug with InputType
            // Lot continues, while an EventSupplement with any other input type returns.
            if ((!(given is EventDrug) && !(given is EventSupplement)) || (given.InputType != InputTypeEnum.Animal && given.InputType != InputTypeEnum.Lot))
                return;

            // The guard above leaves only Lot or Animal, so anything that is not Lot is an animal
            // history.
            History history = given.InputType == InputTypeEnum.Lot ? new HistoryLot { Lot = given.Lot } : new HistoryAnimal { Animal = given.Animal };
            history.InputType = given.InputType;
            // Only the username is set here, unlike the task histories, which load the full user.
            history.User = new User { Username = username };

            // The guard makes the else branch a supplement, so the cast there cannot fail.
            if (given is EventDrug eventDrug)
            {
                history.HistoryType = HistoryTypeEnum.Drug;
                var historyDrug = new HistoryDrug { Drug = eventDrug.Drug, History = history };
                // The concrete history type chooses between the lot and animal create methods.
                // Both receive accountId and propertyId from the caller.
                if (history is HistoryLot)
                    _historyDrugService.CreateLot(historyDrug, accountId, propertyId);
                else
                    _historyDrugService.CreateAnimal(historyDrug, accountId, propertyId);
            }
            else
            {
                history.HistoryType = HistoryTypeEnum.Supplement;
                var historySupplement = new HistorySupplement { Supplement = ((EventSupplement)given).Supplement, History = history };
                if (history is HistoryLot)
                    _historySupplementService.CreateLot(historySupplement, accountId, propertyId);
                else
                    _historySupplementService.CreateAnimal(historySupplement, accountId, propertyId);
            }
        }

        /// <summary>
        /// Checks shared by Create and Update. It may replace taskEvent.EventDay, so callers must
        /// run it before saving.
        /// </summary>
        private void ValidateSave(TaskEvent taskEvent, long propertyId)
        {
            if (taskEvent == null)
                throw new ValidationException(_localizer["TaskEvent.InvalidTask"]);

            // Id 0 means a new task. The caller's EventDay must be non-null and carry the Id to
            // look up, and the stored copy replaces it.
            if (taskEvent.Id == 0)
            {
                taskEvent.EventDay = _eventDayRepository.GetById(taskEvent.EventDay.Id);
                if (taskEvent.EventDay == null)
                    throw new ValidationException(_localizer["TaskEvent.EventDayNotFound"]);

                // The event day's event must belong to the requested property. For example, an
                // event day under property 7 is rejected when propertyId is 5.
                if (taskEvent.EventDay.Event.Property.Id != propertyId)
                    throw new ValidationException(_localizer["TaskEvent.PropertyEventDayDifferent"]);            
            }
            else if (_taskEventRepository.GetById(taskEvent.Id, propertyId) == null)
            {
                throw new ValidationException(_localizer["TaskEvent.InvalidTask"]);
            }

            // Only a zero EndTime is rejected. StartTime and how the two times relate are not
            // checked here.
            if (taskEvent.EndTime == TimeSpan.Zero)
                throw new ValidationException(_localizer["TaskEvent.IntervalIsZero"]);            
        }
    }
}
