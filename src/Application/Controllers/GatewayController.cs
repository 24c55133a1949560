/*
 * Manages gateways through IGatewayService, tying each created or updated gateway to the caller's
 * property id and scoping list reads to it. Before create and update, a non-empty CoordinatesLine
 * string is turned into a Point and stored in Coordinate. When that string is null or empty, the
 * Coordinate from the body is left as sent. Delete and read by id forward only the id.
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
    public class GatewayController : BaseController
    {

        private readonly IGatewayService _gatewayService;

        public GatewayController(IGatewayService gatewayService)
        {
            _gatewayService = gatewayService;
        }

        [HttpPost]
        public Gateway Post([FromBody] Gateway gateway)
        {
            // Overwrites any property id in the body with the caller's.
            gateway.PropertyId = GetPropertyId();

            // Skips conversion for null or empty text, so an empty string leaves Coordinate
            // unchanged instead of building a Point from nothing.
            if (gateway.CoordinatesLine != null && gateway.CoordinatesLine.Length > 0)
            {
                gateway.Coordinate = new Point(gateway.CoordinatesLine);
            }

            return _gatewayService.Create(gateway);
        }

        [HttpPut]
        public Gateway Put([FromBody] Gateway gateway)
        {
            gateway.PropertyId = GetPropertyId();

            // Same conversion as Post, so an update without coordinate text keeps whatever
            // Coordinate the body carried.
            if (gateway.CoordinatesLine != null && gateway.CoordinatesLine.Length > 0)
            {
                gateway.Coordinate = new Point(gateway.CoordinatesLine);
            }

            return _gatewayService.Update(gateway);
        }

        [HttpDelete("{id}")]
        public void Delete(long id)
        {
            _gatewayService.Delete(id);
        }

        [HttpGet("{id}")]
        public Gateway Get(long id)
        {
            return _gatewayService.GetById(id);
        }

        [HttpGet("getall")]
        public ICollection<Gateway> GetAll()
        {
            long propertyId = GetPropertyId();
            return _gatewayService.GetAll(propertyId);
        }

        [HttpPost("list")]
        public DataTableResponseDTO List()
        {
            long propertyId = GetPropertyId();
            // The data-table request is read from posted form fields and scoped to the caller's
            // property id.
            DataTableRequestDTO request = DataTableParser.FormPost(Request.Form);

            return _gatewayService.ListDataTable(request, propertyId);
        }
    }
}
