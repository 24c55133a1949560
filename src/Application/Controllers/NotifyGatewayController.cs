/*
 * Read-only endpoints under api/NotifyGateway. One looks a gateway up by id alone, and the other
 * lists the gateways for the property returned by GetPropertyId.
 */
using LorveNo.Domain.Models;
using LorveNo.Domain.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;

namespace LorveNo.Application.Controllers
{
    [Authorize]
    [Route("api/[controller]")]
    public class NotifyGatewayController : BaseController
    {
        private readonly INotifyGatewayService _notifyGatewayService;

        public NotifyGatewayController(INotifyGatewayService notifyGatewayService)
        {
            _notifyGatewayService = notifyGatewayService;
        }

        [HttpGet("{id}")]
        public NotifyGateway Get(long id)
        {
            // No property or account value is passed here, unlike GetAll below.
            return _notifyGatewayService.GetById(id);
        }

        [HttpGet("getall")]
        public ICollection<NotifyGateway> GetAll()
        {
            var propertyId = GetPropertyId();
            return _notifyGatewayService.GetAll(propertyId);
        }
    }
}
