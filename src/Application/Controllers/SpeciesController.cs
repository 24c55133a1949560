/*
 * Offers CRUD and listing endpoints for species under api/Species, passing bodies and ids to
 * ISpeciesService without account scoping. The three Get overloads are told apart by route: an id,
 * an active-only flag, or an id together with the flag.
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
    public class SpeciesController : BaseController
    {
        private readonly ISpeciesService _speciesService;

        public SpeciesController(ISpeciesService speciesService)
        {
            _speciesService = speciesService;
        }

        [HttpPost]
        public Species Post([FromBody] Species species)
        {
            return _speciesService.Create(species);
        }

        [HttpPut]
        public Species Put([FromBody] Species species)
        {
            return _speciesService.Update(species);
        }

        [HttpGet("{id}")]
        public Species Get(int id)
        {
            return _speciesService.GetById(id);
        }

        [HttpGet("getall/{OnlyActives}")]
        public ICollection<Species> Get(bool OnlyActives = false)
        {
            // OnlyActives is bound from the route segment and forwarded as the service's only
            // filter.
            return _speciesService.GetAll(OnlyActives);
        }

        [HttpGet("classificationTpe/{id}/{onlyActives}")]
        public ICollection<Species> Get(long id, bool onlyActives = false)
        {
            // Calls the GetAll overload that takes an id together with the active-only flag, both
            // bound from the classificationTpe route.
            return _speciesService.GetAll(id, onlyActives);
        }

        [HttpPost("list")]
        public DataTableResponseDTO List()
        {
            // Parameters are parsed from the posted form fields, not from a JSON body.
            DataTableRequestDTO parameters = DataTableParser.FormPost(Request.Form);
            return _speciesService.ListDataTable(parameters);
        }

        [HttpDelete("{id}")]
        public void Delete(int id)
        {
            _speciesService.Delete(id);
        }
    }
}
