/*
 * Handles areas of the caller's property, and every action hands GetPropertyId to IAreaService.
 * Writes attach it inside a new Property object on the area. Reads, lists and deletes pass it as a
 * separate argument. Keeping areas of other properties out therefore depends on the service
 * honoring that argument.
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
    public class AreaController : BaseController
    {
        private readonly IAreaService _areaService;

        public AreaController(IAreaService areaService)
        {
            _areaService = areaService;
        }

        [HttpPost]
        public Area Post([FromBody] Area area)
        {
            // A fresh Property holding only the caller's property id and account replaces any
            // Property the client sent, so the owner comes from BaseController, not from the body.
            area.Property = new Property
            {
                Id = GetPropertyId(),
                Account = GetAccount()
            };
            return _areaService.Create(area);
        }

        [HttpPut]
        public Area Put([FromBody] Area area)
        {
            // The same replacement as in Post is done here, so the Property in the update body
            // never reaches Update.
            area.Property = new Property
            {
                Id = GetPropertyId(),
                Account = GetAccount()
            };
            return _areaService.Update(area);
        }

        [HttpGet("{id}")]
        public Area Get(long id)
        {
            var propertyId = GetPropertyId();
            return _areaService.GetById(id, propertyId);
        }

        [HttpGet("getall")]
        public ICollection<Area> GetAll()
        {
            var propertyId = GetPropertyId();
            return _areaService.GetAll(propertyId);
        }

        [HttpGet("areabase/{levelBase}")]
        public ICollection<Area> GetAllLevelBase(bool levelBase)
        {
            var propertyId = GetPropertyId();
            // levelBase is bound from the route segment, so it must read as a bool such as true or
            // false.
            return _areaService.GetAllByLevel(propertyId, levelBase );
        }

        [HttpPost("list")]
        public DataTableResponseDTO List()
        {
            var propertyId = GetPropertyId();
            var request = DataTableParser.FormPost(Request.Form);
            return _areaService.ListDataTable(request, propertyId);
        }

        [HttpDelete("{id}")]
        public void Delete(long id)
        {
            // The property id travels with the area id so that the service can match both before
            // deleting.
            _areaService.Delete(id, GetPropertyId());
        }
    }
}
