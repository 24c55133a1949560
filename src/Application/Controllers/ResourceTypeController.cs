/*
 * Lists the resource types for the caller's account, or fetches one by id, delegating to
 * IResourceTypeService under api/ResourceType.
 */
using LorveNo.Domain.Models;
using LorveNo.Domain.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;

namespace LorveNo.Application.Controllers
{
    [Authorize]
    [Route("api/[controller]")]
    public class ResourceTypeController : BaseController
    {
        private readonly IResourceTypeService _resourceTypeService;

        public ResourceTypeController(IResourceTypeService resourceTypeService)
        {
            _resourceTypeService = resourceTypeService;
        }

        [HttpGet("{id}")]
        public ResourceType Get(int id)
        {
            // This lookup takes the id only; the account is used just by the list below.
            return _resourceTypeService.GetById(id);
        }

        [HttpGet]
        public ICollection<ResourceType> Get()
        {
            return _resourceTypeService.GetAll(GetAccount().Id);
        }
    }
}
