/*
 * Reads and updates states under api/State through IStateService. It returns one state by id, all
 * states, or those for a given country id, and exposes an update that returns the service's
 * result.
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
    public class StateController : BaseController
    {
        private readonly IStateService _stateService;

        public StateController(IStateService stateService)
        {
            _stateService = stateService;
        }

        [HttpGet("{id}")]
        public State Get(long id)
        {
            return _stateService.GetById(id);
        }

        [HttpGet("GetAll")]
        public ICollection<State> GetAll()
        {
            return _stateService.GetAll();
        }

        [HttpGet("GetAll/{id}")]
        public ICollection<State> GetAllByCountry(long id)
        {
            // The id in GetAll/{id} is treated as a country id, not a state id.
            return _stateService.GetAllByCountry(id);
        }

        [HttpPut]
        public State Update([FromBody] State state)
        {
            return _stateService.Update(state);
        }
    }
}
