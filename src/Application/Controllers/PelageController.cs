/*
 * Provides authenticated CRUD and listing endpoints for Pelage records under api/Pelage,
 * delegating each one to IPelageService without account or property scoping. Listing comes in
 * three shapes: a plain collection, the full list wrapped in a DataTableResponseDTO, and a table
 * page built from form fields parsed by DataTableParser.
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
    public class PelageController : BaseController
    {
        private readonly IPelageService _pelageService;

        public PelageController(IPelageService pelageService)
        {
            _pelageService = pelageService;
        }

        [HttpPost]
        public Pelage Post([FromBody] Pelage pelage)
        {
            return _pelageService.Create(pelage);
        }

        [HttpPut]
        public Pelage Put([FromBody] Pelage pelage)
        {
            return _pelageService.Update(pelage);
        }

        [HttpGet]
        public ICollection<Pelage> GetAll()
        {
            return _pelageService.GetAll();
        }

        [HttpPost("GetAllDTO")]
        public DataTableResponseDTO GetAllDTO()
        {
            var dt = new DataTableResponseDTO();
            var list = _pelageService.GetAll();
            dt.Data = list;
            // PagesTotal receives the item count of the full list, since no paging is done. For
            // example, 12 pelages give PagesTotal 12.
            dt.PagesTotal = list.Count;
            return dt;
        }

        [HttpGet("{id}")]
        public Pelage Get(int id)
        {
            return _pelageService.GetById(id);
        }

        [HttpPost("list")]
        public DataTableResponseDTO List()
        {
            // Table parameters are read from the posted form, so this request must be form-encoded
            // rather than JSON.
            DataTableRequestDTO parameters = DataTableParser.FormPost(Request.Form);
            return _pelageService.ListDataTable(parameters);
        }

        [HttpDelete("{id}")]
        public void Delete(int id)
        {
            _pelageService.Delete(id);
        }

        [HttpGet("getbysubspecies/{SubSpecieId}")]
        public ICollection<Pelage> GetBySubspecies(int SubSpecieId)
        {
            // A zero or negative id falls back to every pelage instead of filtering. For example,
            // getbysubspecies/0 returns the same as GetAll.
            if (SubSpecieId > 0)
                return _pelageService.GetBySubspecies(SubSpecieId);
            else
                return _pelageService.GetAll();
        }
    }
}
