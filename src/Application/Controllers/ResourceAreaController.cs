/*
 * Handles resource areas under api/ResourceArea. Create and update tie each area to the current
 * property from GetPropertyId, and the list is limited to that property. Get and Delete use the id
 * alone.
 */
using LorveNo.Domain.DTO;
using LorveNo.Domain.Models;
using LorveNo.Domain.Services;
using LorveNo.Parsers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace LorveNo.Application.Controllers
{
    [Authorize]
    [Route("api/[controller]")]
    public class ResourceAreaController : BaseController
    {
        private readonly IResourceAreaService _resourceAreaService;

        public ResourceAreaController(IResourceAreaService resourceService)
        {
            _resourceAreaService = resourceService;
        }

        [HttpPost]
        public ResourceArea Post([FromBody] ResourceArea resourceArea)
        {
            long propertyId = GetPropertyId();

            // Area must exist before its Property can be set, so a body without an area gets an
            // empty one rather than failing with a null reference.
            if (resourceArea.Area == null)
                resourceArea.Area = new Area();

            // A fresh Property holding only the current property id replaces any property the
            // client sent, so the area is saved under the caller's property.
            resourceArea.Area.Property = new Property();
            resourceArea.Area.Property.Id = propertyId;
            return _resourceAreaService.Create(resourceArea);
        }

        [HttpPut]
        public ResourceArea Put([FromBody] ResourceArea resourceArea)
        {
            long propertyId = GetPropertyId();
            // Applies the same area creation and property stamping as Post before updating.
            if (resourceArea.Area == null)
                resourceArea.Area = new Area();

            resourceArea.Area.Property = new Property();
            resourceArea.Area.Property.Id = propertyId;
            return _resourceAreaService.Update(resourceArea);
        }

        [HttpGet("{id}")]
        public ResourceArea Get(int id)
        {
            return _resourceAreaService.GetById(id);
        }

        [HttpPost("list")]
        public DataTableResponseDTO List()
        {
            var propertyId = GetPropertyId();
            DataTableRequestDTO parameters = DataTableParser.FormPost(Request.Form);
            return _resourceAreaService.ListDataTable(parameters, propertyId);
        }

        [HttpDelete("{id}")]
        public void Delete(int id)
        {
            _resourceAreaService.Delete(id);
        }
    }
}
