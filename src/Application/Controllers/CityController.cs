/*
 * Reads and updates city records by forwarding to ICityService, with no property scoping. Get
 * fetches one city, GetAll fetches every city, and GetAllByState fetches the cities for a state
 * id.
 */
using System.Collections.Generic;
using LorveNo.Domain.DTO;
using LorveNo.Domain.Services;
using LorveNo.Parsers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using LorveNo.Domain.Models;

namespace LorveNo.Application.Controllers
{
    [Authorize]
    [Route("api/[controller]")]
    public class CityController : BaseController
    {
        private readonly ICityService _cityService;

        public CityController(ICityService cityService)
        {
            _cityService = cityService;
        }

        [HttpGet("{id}")]
        public City Get(long id)
        {
            return _cityService.GetById(id);
        }

        [HttpGet("GetAll")]
        public ICollection<City> GetAll()
        {
            return _cityService.GetAll();
        }

        /// <summary>
        /// The id in GetAll/{id} is handed to GetAllByState as a state id, which sets this route
        /// apart from Get's city {id}.
        /// </summary>
        [HttpGet("GetAll/{id}")]
        public ICollection<City> GetAllByState(long id)
        {
            return _cityService.GetAllByState(id);
        }

        /// <summary>
        /// The posted city goes to the service unchanged, and the controller returns whatever
        /// Update returns.
        /// </summary>
        [HttpPut]
        public City Update([FromBody] City city)
        {
            return _cityService.Update(city);
        }
    }
}
