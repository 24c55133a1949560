/*
 * Manages subspecies under api/SubSpecies via ISubSpeciesService. Create and update stamp the
 * caller's account id onto the body first, while reads, table listing and deletes pass only ids or
 * flags. Several list forms exist: by active flag, a fuller variant, by parent id, and a reduced
 * id-and-name projection.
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
    public class SubSpeciesController : BaseController
    {
        private readonly ISubSpeciesService _subSpeciesService;

        public SubSpeciesController(ISubSpeciesService subSpeciesService)
        {
            _subSpeciesService = subSpeciesService;
        }

        [HttpPost]
        public SubSpecies Post([FromBody] SubSpecies subSpecies)
        {
            // Overwrites any AccountId sent by the client with the caller's account before saving.
            subSpecies.AccountId = GetAccount().Id;
            return _subSpeciesService.Create(subSpecies);
        }

        [HttpPut]

        public SubSpecies Put([FromBody] SubSpecies subSpecies)
        {
            subSpecies.AccountId = GetAccount().Id;
            return _subSpeciesService.Update(subSpecies);
        }

        [HttpGet("{id}")]
        public SubSpecies Get(int id)
        {
            return _subSpeciesService.GetById(id);
        }

        [HttpPost("list")]
        public DataTableResponseDTO List()
        {
            DataTableRequestDTO parameters = DataTableParser.FormPost(Request.Form);
            return _subSpeciesService.ListDataTable(parameters);
        }

        [HttpGet("getall/{OnlyActives}")]
        public ICollection<SubSpecies> GetAll(bool OnlyActives = false)
        {
            return _subSpeciesService.GetAll(OnlyActives);
        }

        [HttpGet("getidname")]
        public List<IdName> GetAllIdName()
        {
            var list = new List<IdName>();
            // Each key and value pair from the service becomes one IdName, in the order the
            // service enumerates them; an empty result yields an empty list.
            foreach (var item in _subSpeciesService.GetAllIdName())
            {
                list.Add(new IdName() { Id = item.Key, Name = item.Value });
            }
            return list;
        }

        [HttpGet("getallfull/{OnlyActives}")]
        public ICollection<SubSpecies> GetAllFull(bool OnlyActives = false)
        {
            // Applies the same active-only filter as GetAll, but through the service's GetAllFull
            // method.
            return _subSpeciesService.GetAllFull(OnlyActives);
        }

        [HttpGet("species/{id}/{onlyActives}")]
        public ICollection<SubSpecies> GetAll(long id, bool onlyActives = false)
        {
            // The route's id is forwarded as the first argument of the two-parameter GetAll
            // overload, alongside the flag.
            return _subSpeciesService.GetAll(id, onlyActives);
        }

        [HttpDelete("{id}")]
        public void Delete(int id)
        {
            _subSpeciesService.Delete(id);
        }
    }
}
