/*
 * Receives a LotAnimalsDTO batch and forwards it to ILotAnimalsService.Association with the
 * username and id read from the caller's claims; the action returns no body.
 */
using LorveNo.Application.Controllers;
using LorveNo.Domain.DTO;
using LorveNo.Domain.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Serilog;

namespace LorveNo.Application.Controllers
{
    [Authorize]
    [Route("api/[controller]")]
    public partial class LotsAnimalsController : BaseController
    {
        private readonly ILotAnimalsService _LotAnimalsService;

        public LotsAnimalsController(ILotAnimalsService LotAnimalsService)
        {
            this._LotAnimalsService = LotAnimalsService;
        }

        [HttpPost]
        public void Post([FromBody]LotAnimalsDTO animals)
        {            
            // GetUser runs once for each value, so the claims are read twice to get the same
            // identity.
            var username = this.GetUser().Username;
            var userId = this.GetUser().Id;

            // The service is skipped when Itens is empty.
            if (animals.Itens.Count > 0)
            {
                _LotAnimalsService.Association(animals, username, userId);
            }
        }
    }
}
