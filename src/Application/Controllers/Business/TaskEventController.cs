/*
 * Exposes task events, their day groupings and animal weighings to signed-in users. Every action
 * reads the caller's context from BaseController (property id, account id, user) and forwards it
 * with the request data to the task event or weight history service, so scoping by property and
 * attribution by username are left to those services. The weighing post is the one place where the
 * controller builds a domain object itself before saving.
 */
using System;
using System.Collections.Generic;
using LorveNo.Domain.DTO;
using LorveNo.Domain.DTO.Mobile;
using LorveNo.Domain.Models;
using LorveNo.Domain.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;

namespace LorveNo.Application.Controllers.Business
{
    [Authorize]
    [Route("api/[controller]")]
    public class TaskEventController : BaseController
    {
        private readonly ITaskEventService _taskEventService;
        private readonly IHistoryWeightService _historyWeightService;
        private readonly IStringLocalizer<ServiceResource> _localizer;

        public TaskEventController(ITaskEventService taskEventService, IHistoryWeightService historyWeightService, IStringLocalizer<ServiceResource> localizer)
        {
            _taskEventService = taskEventService;
            _historyWeightService = historyWeightService;
            _localizer = localizer;

        }

        [HttpPost]
        public TaskEvent Post([FromBody] TaskEvent taskEvent)
        {
            // The property id and username come from the request context, not from the posted
            // event.
            return _taskEventService.Create(taskEvent, GetPropertyId(), GetUser().Username);
        }

        [HttpPut]
        public TaskEvent Put([FromBody] TaskEvent taskEvent)
        {
            return _taskEventService.Update(taskEvent, GetPropertyId(), GetAccount().Id, GetUser().Username);
        }

        [HttpPut("updateTaskDone/{id}")]
        public void UpdateTaskDone(long id)
        {
            _taskEventService.UpdateTaskDone(id, GetPropertyId(), GetAccount().Id, GetUser().Username);
        }


        [HttpDelete("{id}")]
        public void Delete(long id)
        {
            // Unlike the other writes, Delete gets only the id and the username, not the property
            // id.
            _taskEventService.Delete(id, GetUser().Username);
        }

        [HttpGet("{id}")]
        public TaskEvent Get(long id)
        {
            var PropertyId = GetPropertyId();

            var taskEvent = _taskEventService.GetById(id, PropertyId);
            // After loading, the event's description is filled in with the injected localizer
            // before the event is returned.
            taskEvent.PrepareEventTaskDescription(_localizer);
            return taskEvent;

        }

        [HttpGet("eventDay/{eventDayId}")]
        public EventDay GetEventDay(long eventDayId)
        {
            var PropertyId = GetPropertyId();

            return _taskEventService.GetByEventDay(eventDayId, PropertyId);
        }

        /// <summary>
        /// Both GetEventDay overloads share a name; the route template, with one id segment or two
        /// date segments, decides which one answers.
        /// </summary>
        [HttpGet("eventDay/{startDate}/{endDate}")]
        public ICollection<EventDay> GetEventDay(DateTime startDate, DateTime endDate)
        {
            var user = GetUser();
            var PropertyId = GetPropertyId();

            return _taskEventService.GetByEventDay(startDate, endDate, user, PropertyId);
        }


        [HttpGet("getAllbyUser")]
        public ICollection<TaskUserDTO> GetAllbyUser()
        {
            return _taskEventService.GetAllbyUser(GetUser().Username);
        }

        /// <summary>
        /// Criação de pesagem
        /// </summary>
        /// <returns></returns>
        [HttpPost("weighing")]
        public void Post([FromBody] WeightDTO weightDTO)
        {
            var accountId = GetAccount().Id;
            var propertyId = GetPropertyId();
            // The weighing is built by hand: a HistoryAnimal marked with the Animal input type and
            // the current user, then weight, date and animal from the DTO. The later cast back to
            // HistoryAnimal holds only because History is created as one here.
            var weighing = new HistoryWeight();
            weighing.History = new HistoryAnimal();
            weighing.History.InputType = Domain.Enums.InputTypeEnum.Animal;
            weighing.History.User = GetUser();
            weighing.Weight = weightDTO.Weight;
            weighing.DateWeighing = weightDTO.DateWeighing;
            ((HistoryAnimal)weighing.History).Animal = weightDTO.Animal;

            _historyWeightService.CreateAnimal(weighing, accountId, propertyId);
        }

        /// <summary>
        /// Recupera tarefas de acordo com a data informada pelo App
        /// </summary>    
        /// <returns></returns>
        [HttpGet("eventDayApp/{datetime}")]
        public ICollection<TaskEventAppDTO> GetTaskByLastUpdateApp(DateTime datetime)
        {
            var user = GetUser();
            var PropertyId = GetPropertyId();
            var AccountId = GetAccount().Id;
            // Tasks for the app are fetched relative to the given datetime, scoped by the user,
            // property and account.
            return _taskEventService.GetByLastUpdate(datetime, user, PropertyId, AccountId);
        }
    }
}
