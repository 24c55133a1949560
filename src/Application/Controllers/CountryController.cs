/*
 * Maps create, read-by-id, read-all and update requests for countries straight onto
 * ICountryService. No account or property is attached before a country is saved, and there is no
 * delete endpoint.
 */
using System.Collections.Generic;
using LorveNo.Domain.Models;
using LorveNo.Domain.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace LorveNo.Application.Controllers
{
    [Authorize]
    [Route("api/[controller]")]
    public class CountryController : BaseController
    {

        private readonly ICountryService _countryService;

        public CountryController(ICountryService countryService)
        {
            _countryService = countryService;
        }

        [HttpPost]
        public Country Post([FromBody] Country country)
        {
            return _countryService.Create(country);
        }

        [HttpGet("{id}")]
        public Country Get(long id)
        {
            return _countryService.GetById(id);
        }

        /// <summary>
        /// Literal route segments take precedence over the {id} template, so GetAll is not taken as
        /// an id.
        /// </summary>
        [HttpGet("GetAll")]
        public ICollection<Country> GetAll()
        {
            return _countryService.GetAll();
        }

        [HttpPut]
        public Country Update([FromBody] Country country)
        {
            return _countryService.Update(country);
        }
    }
}
