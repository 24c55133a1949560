/*
 * Manages properties under api/Property for the caller's account. Writes stamp the account from
 * GetAccount onto the body, so a client-supplied owner is replaced. Single lookups in Get are
 * compared against that account, and the list endpoints filter by either the account id or the
 * user's name-identifier claim, depending on the service method.
 */
using LorveNo.Domain.DTO;
using LorveNo.Domain.Models;
using LorveNo.Domain.Services;
using LorveNo.Parsers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;
using System.Security.Claims;

namespace LorveNo.Application.Controllers
{
    [Authorize]
    [Route("api/[controller]")]
    public class PropertyController : BaseController
    {
        private readonly IPropertyService _propertyService;

        public PropertyController(IPropertyService propertyService)
        {
            _propertyService = propertyService;
        }

        [HttpPost]
        public Property Post([FromBody] Property property)
        {
            property.Account = GetAccount();
            return _propertyService.Create(property);
        }

        [HttpPut]
        public Property Put([FromBody] Property property)
        {
            property.Account = GetAccount();
            return _propertyService.Update(property);
        }

        [HttpDelete("{id}")]
        public void Delete(long id)
        {
            var account = GetAccount();
            _propertyService.Delete(id, account.Id);
        }

        [HttpGet("{id}")]
        public Property Get(long id)
        {
            var account = GetAccount();
            var property = _propertyService.GetById(id);
            // Returns null for a property with no account loaded or one owned by another account.
            // For example, property 7 owned by account 3, requested by account 5, yields null.
            if (property?.Account == null || property.Account.Id != account.Id)
            {
                return null;
            }
            return property;
        }

        [HttpGet]
        public ICollection<Property> GetAll()
        {
            // Passes the authenticated user's NameIdentifier claim string, not the account id used
            // elsewhere in this controller.
            var id = User.FindFirst(ClaimTypes.NameIdentifier).Value;
            return _propertyService.GetAll(id);
        }

        [HttpGet("getall")]
        public ICollection<PropertyDTO> GetAllDTO()
        {
            var id = User.FindFirst(ClaimTypes.NameIdentifier).Value;
            return _propertyService.GetAllDTO(id);
        }

        [HttpPost("list")]
        public DataTableResponseDTO List()
        {
            var account = GetAccount();
            DataTableRequestDTO parameters = DataTableParser.FormPost(Request.Form);
            return _propertyService.ListDataTable(parameters, account.Id);
        }

        [HttpGet("georeferencing/{id}")]
        public Property GetGeoreferencing(long id)
        {
            // Returns the property from GetById as is, without the account comparison that Get
            // performs.
            return _propertyService.GetById(id);
        }

        [HttpGet("timezones/{languageCode}")]
        public ICollection<Timezone> GetTimezones(string languageCode)
        {
            return _propertyService.GetTimezones(languageCode);
        }
    }
}
