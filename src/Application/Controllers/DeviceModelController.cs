/*
 * Offers read-only access to device models through IDeviceModelService: one model by id and the
 * full list. Neither call passes an account or property id to the service.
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
    public class DeviceModelController : BaseController
    {

        private readonly IDeviceModelService _deviceModelService;

        public DeviceModelController(IDeviceModelService deviceModelService)
        {
            _deviceModelService = deviceModelService;
        }

        [HttpGet("{id}")]
        public DeviceModel Get(long id)
        {
            return _deviceModelService.GetById(id);
        }

        /// <summary>
        /// The literal getAll segment takes precedence over the {id} template.
        /// </summary>
        [HttpGet("getAll")]
        public ICollection<DeviceModel> GetAll()
        {
            return _deviceModelService.GetAll();
        }
    }
}
