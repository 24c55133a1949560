/*
 * Creates, updates, lists, reads and deletes events for the caller's property. The drug and
 * supplement routes bind their own event types and then go through the shared Post and Put, so
 * every event gets the same property scoping and input-type rule. Property and account come from
 * claims and replace whatever the body held; the user is attached on create, while delete passes
 * only the username.
 */
using System;
using System.Collections.Generic;
using LorveNo.Application.Controllers;
using LorveNo.Domain.Models;
using LorveNo.Domain.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using LorveNo.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace LorveNo.Controllers
{
    [Authorize]
    [Route("api/[controller]")]
    public partial class EventController : BaseController
    {
        private readonly IEventService _eventService;
        private readonly IUserService _userService;

        public EventController(IEventService eventService, IUserService userService)
        {
            this._eventService = eventService;
            this._userService = userService;
        }

        /// <summary>
        /// EventDrug is handed to Post, which accepts it as an Event.
        /// </summary>
        [HttpPost("drug")]
        public Event PostDrug([FromBody]EventDrug eventt)
        {
            return Post(eventt);
        }


        [HttpPut("drug")]
        public Event PutDrug([FromBody]EventDrug eventt)
        {
           return Put(eventt);
        }

        [HttpPost("supplement")]
        public Event PostSupplement([FromBody]EventSupplement eventt)
        {
            return Post(eventt);
        }

        [HttpPut("supplement")]
        public Event PutSupplement([FromBody]EventSupplement eventt)
        {
            return Put(eventt);
        }

        [HttpPost]
        public Event Post([FromBody]Event eventt)
        {
            var user = this.GetUser();
            var propertyId = this.GetPropertyId();

            // Replaces any client-sent property with one built from claims; a missing AccountId
            // claim throws UnauthorizedException inside GetAccount.
            eventt.Property = new Property()
            {
                Id = propertyId,
                Account = this.GetAccount()
            };

            // An event tied to neither a lot nor an animal has its InputType forced to Default;
            // otherwise the client's InputType is kept.
            if (eventt.Lot == null && eventt.Animal == null)
            {
                eventt.InputType = InputTypeEnum.Default;
            }
            return this._eventService.Create(eventt, user);
        }

        [HttpPut]
        public Event Put([FromBody]Event eventt)
        {
            var propertyId = this.GetPropertyId();

            eventt.Property = new Property()
            {
                Id = propertyId,
                Account = this.GetAccount()
            };

            if (eventt.Lot == null && eventt.Animal == null)
            {
                eventt.InputType = InputTypeEnum.Default;
            }
            // Update receives no user, unlike Create.
            return this._eventService.Update(eventt);
        }

        /// <summary>
        /// Returns only the Values of the service's result for the date range.
        /// </summary>
        [HttpGet("{startDate}/{endDate}")]
        public ICollection<Event> Get(DateTime startDate, DateTime endDate)
        {
            var propertyId = this.GetPropertyId();
            var result = this._eventService.List(startDate, endDate, propertyId);
            return result.Values;
        }

        [HttpGet("{id}")]
        public Event Get(long id)
        {
            var propertyId = this.GetPropertyId();
            return this._eventService.GetById(id, propertyId);
        }

        [HttpDelete("{id}")]
        public void Delete(long id)
        {
            var propertyId = this.GetPropertyId();
            this._eventService.Delete(id, propertyId, this.GetUser().Username);
        }
    }
}
