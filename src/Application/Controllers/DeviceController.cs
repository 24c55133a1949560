/*
 * Handles device endpoints and passes each one to IDeviceService, adding the current property id,
 * user id or UTC offset where the service takes them. Create builds a stub Property that holds
 * only the caller's property id and passes the user id and offset. Update passes the user id and
 * offset without touching the property. Update and read by id wrap the service call and turn any
 * exception into a 400 response carrying its message, while the other endpoints let exceptions
 * propagate. The GetAll variants are told apart by route constraints on their segment.
 */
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
    public class DeviceController : BaseController
    {

        private readonly IDeviceService _deviceService;

        public DeviceController(IDeviceService deviceService)
        {
            _deviceService = deviceService;
        }

        [HttpPost]
        public Device Post([FromBody] Device device)
        {
            // Replaces any property in the body with a new object that carries only the id, so the
            // device is tied to the caller's property whatever the client sent.
            device.Property = new Property() { Id = GetPropertyId() };
            return _deviceService.Create(device,GetUser().Id,GetOffsetUTC());
        }

        [HttpPut]
        public IActionResult Update([FromBody] Device device)
        {
            try
            {
                return Ok(_deviceService.Update(device, GetUser().Id, GetOffsetUTC()));
            }
            catch (System.Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }

        [HttpDelete("{id}")]
        public void Delete(long id)
        {
            _deviceService.Delete(id);
        }

        [HttpGet("{id}")]
        public IActionResult Get(long id)
        {
            try
            {
                return Ok(_deviceService.GetById(id));
            }
            catch (System.Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }

        /// <summary>
        /// The :long constraint separates this route from getall/{OnlyActives:bool}. Routing
        /// ignores case, so GetAll/7 lands here and getall/true lands on the flag overload.
        /// </summary>
        [HttpGet("GetAll/{propertyId:long}")]
        public ICollection<Device> GetAll(long propertyId)
        {
            // Uses the property id taken from the URL rather than the caller's own, unlike the
            // other device lists.
            return _deviceService.GetAll(propertyId);
        }

        [HttpGet("GetAllByCode/{code}")]
        public ICollection<Device> GetAllByCode(string code)
        {
            long propertyId = GetPropertyId();
            return _deviceService.GetAllByCode(propertyId, code);
        }

        [HttpPost("list")]
        public Domain.DTO.DataTableResponseDTO List()
        {
            long propertyId = GetPropertyId();
            Domain.DTO.DataTableRequestDTO request = DataTableParser.FormPost(Request.Form);

            return _deviceService.ListDataTable(request, propertyId);
        }

        [HttpGet("getall/{OnlyActives:bool}")]
        public ICollection<Device> GetAll(bool OnlyActives = false)
        {
            // The value sent to the service as the second argument is the caller's property id.
            long account = GetPropertyId();
            return _deviceService.GetAll(OnlyActives, account);
        }

        [HttpGet("getAllAnimalAssociated")]
        public ICollection<Device> GetAllNotLinked()
        {
            var propertyId = GetPropertyId();
            return _deviceService.GetAllWithAnimalAssociated(propertyId);
        }

        [HttpGet("getAllTrajectoryAssociated")]
        public ICollection<Device> GetAllWithTrajectoryAssociated()
        {
            return _deviceService.GetAllWithTrajectoryAssociated(GetPropertyId());
        }
    }
}
