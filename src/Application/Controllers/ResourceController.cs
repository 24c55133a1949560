/*
 * Exposes resources scoped to the caller's account under api/Resource. Every create, update,
 * lookup and list passes GetAccount().Id to IResourceService, and deletion first requires an
 * account-scoped lookup to succeed.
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
    public class ResourceController : BaseController
    {
        private readonly IResourceService _resourceService;

        public ResourceController(IResourceService resourceService)
        {
            _resourceService = resourceService;
        }

        [HttpPost]
        public Resource Post([FromBody] Resource resource)
        {
            long accountId = GetAccount().Id;
            return _resourceService.Create(resource, accountId);
        }

        [HttpPut]
        public Resource Put([FromBody] Resource resource)
        {
            long accountId = GetAccount().Id;
            return _resourceService.Update(resource, accountId);
        }

        [HttpGet("{id}")]
        public Resource Get(long id)
        {
            return _resourceService.GetById(id, GetAccount().Id);
        }

        [HttpGet]
        public ICollection<Resource> GetAll()
        {
            long accountId = GetAccount().Id;
            return _resourceService.GetAll(accountId);
        }

        [HttpPost("list")]
        public DataTableResponseDTO List()
        {
            DataTableRequestDTO parameters = DataTableParser.FormPost(Request.Form);
            // Table parameters come from the posted form, and the listing is limited to the
            // caller's account.
            return _resourceService.ListDataTable(parameters, GetAccount().Id);
        }

        [HttpDelete("{id}")]
        public void Delete(int id)
        {
            // Deletes only a resource that GetById finds for the caller's account. Otherwise it
            // returns with no error, so a missing id and another account's id look the same to the
            // client.
            if (_resourceService.GetById(id, GetAccount().Id) == null)
                return;
            _resourceService.Delete(id);
        }
    }
}
