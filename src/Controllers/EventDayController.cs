/*
 * Cancels a single event day by id within the caller's property, passing the caller's username to
 * IEventService.CancelEventDay.
 */
using LorveNo.Application.Controllers;
using LorveNo.Domain.Models;
using LorveNo.Domain.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace LorveNo.Controllers
{
    [Authorize]
    [Route("api/[controller]")]
    public partial class EventDayController : BaseController
    {
        private readonly IEventService _eventService;

        public EventDayController(IEventService eventService)
        {
            this._eventService = eventService;
        }


        [HttpDelete("{id}")]
        public void Delete(long id)
        {
            var propertyId = this.GetPropertyId();
            this._eventService.CancelEventDay(id, propertyId, this.GetUser().Username);
        }
    }
}
