/*
 * Forwards create, update, read, delete and listing requests for animal statuses straight to
 * IAnimalStatusService. Unlike the property-scoped controllers, it passes no property, account or
 * user to the service.
 */
using System.Collections.Generic;
using LorveNo.Domain.DTO;
using LorveNo.Domain.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using LorveNo.Domain.Models;
using LorveNo.Parsers;

namespace LorveNo.Application.Controllers
{
    [Authorize]
    [Route("api/[controller]")]
    public class AnimalStatusController : BaseController
    {
        private readonly IAnimalStatusService _animalStatusService;

        public AnimalStatusController(IAnimalStatusService animalStatusService)
        {
            _animalStatusService = animalStatusService;
        }

        [HttpPost]
        public AnimalStatus Post([FromBody] AnimalStatus animalStatus)
        {
            return _animalStatusService.Create(animalStatus);
        }

        [HttpPut]
        public AnimalStatus Put([FromBody] AnimalStatus animalStatus)
        {
            return _animalStatusService.Update(animalStatus);
        }

        [HttpGet("{id}")]
        public AnimalStatus Get(long id)
        {
            return _animalStatusService.GetById(id);
        }

        [HttpPost("list")]
        public DataTableResponseDTO List()
        {
            // The list endpoint reads its table request from posted form fields rather than a JSON
            // body, and DataTableParser.FormPost turns Request.Form into the request object that
            // ListDataTable takes.
            var request = DataTableParser.FormPost(Request.Form);
            return _animalStatusService.ListDataTable(request);
        }

        [HttpDelete("{id}")]
        public void Delete(long id)
        {
            _animalStatusService.Delete(id);
        }

        /// <summary>
        /// The route segment is required, so OnlyActives always comes from the URL and the default
        /// of false in the signature is not what callers get.
        /// </summary>
        [HttpGet("getall/{OnlyActives}")]
        public ICollection<AnimalStatus> GetAll(bool OnlyActives = false)
        {
            return _animalStatusService.GetAll(OnlyActives);
        }

    }
}
