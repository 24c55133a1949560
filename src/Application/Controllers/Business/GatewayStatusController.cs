/*
 * Accepts gateway status reports over HTTP and passes each one unchanged to the gateway status
 * service.
 */
using LorveNo.Domain.DTO;
using LorveNo.Domain.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace LorveNo.Application.Controllers.Business
{
    [Authorize]
    [Route("api/[controller]")]
    public class GatewayStatusController : BaseController
    {
        private readonly IGatewayStatusService _gatewayStatusService;

        public GatewayStatusController(IGatewayStatusService gatewayStatusService)
        {
            _gatewayStatusService = gatewayStatusService;

        }

        /// <summary>
        /// AllowAnonymous lifts the class-level Authorize for this route alone, so unauthenticated
        /// posts reach the service.
        /// </summary>
        [HttpPost("informStatus")]
        [AllowAnonymous]
        public void InformStatus([FromBody] GatewayLoriotStatusDTO gatewayStatusDTO)
        {
            _gatewayStatusService.InformStatus(gatewayStatusDTO);

        }
    }
}
