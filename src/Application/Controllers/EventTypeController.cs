/*
 * Handles event type endpoints through IEventTypeService. The caller's account is stamped on
 * create and update, and its id scopes the reads of all event types, the getallfather view and the
 * paged list. Delete and read by id forward only the id.
 */
using LorveNo.Domain.DTO;
using LorveNo.Domain.Models;
using LorveNo.Domain.Services;
using LorveNo.Parsers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;

namespace LorveNo.Application.Controllers
{
    [Authorize]
    [Route("api/[controller]")]
    public class EventTypeController : BaseController
    {
        private readonly IEventTypeService _eventTypeService;

        public EventTypeController(IEventTypeService eventTypeService)
        {
            _eventTypeService = eventTypeService;
        }

        [HttpPost]
        public EventType Post([FromBody] EventType eventType)
        {
            // Overwrites any account in the body so the event type is saved under the caller's
            // account.
            eventType.Account = GetAccount();
            return _eventTypeService.Create(eventType);
        }

        [HttpPut]
        public EventType Put([FromBody] EventType eventType)
        {
            eventType.Account = GetAccount();
            return _eventTypeService.Update(eventType);
        }

        [HttpDelete("{id}")]
        public void Delete(long id)
        {
            _eventTypeService.Delete(id);
        }

        [HttpGet("{id}")]
        public EventType Get(int id)
        {
            return _eventTypeService.GetById(id);
        }

        [HttpGet]
        public ICollection<EventType> GetAll()
        {
            // The service returns a keyed collection, and only its Values go back, so the keys are
            // not part of the response.
            return _eventTypeService.GetAll(GetAccount().Id).Values;
        }
        [HttpGet("getallfather")]
        public ICollection<EventType> GetAllFather()
        {
            // Scoped to the caller's account id, like the plain GetAll.
            return _eventTypeService.GetAllFather(GetAccount().Id);
        }

        [HttpPost("list")]
        public DataTableResponseDTO List()
        {
            // Parses the posted form first, then passes the caller's account id along with it.
            DataTableRequestDTO request = DataTableParser.FormPost(Request.Form);
            return _eventTypeService.ListDataTable(request, GetAccount().Id);
        }
    }
}
