/*
 * Exposes address records over HTTP and ties each one to the property id returned by
 * GetPropertyId. Post stamps that id on the new address. Get, Delete and Update first load the
 * stored record and compare its PropertyId. When the stored record is missing or belongs to
 * another property, Get returns null, and Delete and Update return without calling the service.
 */
using System.Collections.Generic;
using System.Linq;
using LorveNo.Domain.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using LorveNo.Domain.Models;
using LorveNo.Domain.DTO;

namespace LorveNo.Application.Controllers
{
    [Authorize]
    [Route("api/[controller]")]
    public class AddressController : BaseController
    {
        private readonly IAddressService _addressService;

        public AddressController(IAddressService addressService)
        {
            _addressService = addressService;
        }

        [HttpPost]
        public Address Post([FromBody] Address address)
        {
            // Any PropertyId in the posted body is replaced before Create, so the new address is
            // stored under the caller's property.
            address.PropertyId = GetPropertyId();
            return _addressService.Create(address);
        }

        [HttpGet("{id}")]
        public Address Get(long id)
        {
            var address = _addressService.GetById(id);
            if (address == null || address.PropertyId != GetPropertyId())
                return null;
            return address;
        }

        [HttpGet("getall")]
        public ICollection<Address> GetAll()
        {
            var propertyId = GetPropertyId();
            // The service returns every address and the filter by property runs in memory here, so
            // the full set is read on each call.
            return _addressService.GetAll().Where(a => a.PropertyId == propertyId).ToList();
        }

        [HttpGet("property/{active}")]
        public ICollection<Address> GetAllByPropertyId(bool active)
        {
            var propertyId = GetPropertyId();
            return _addressService.GetAllByPropertyId(propertyId, active);
        }

        [HttpGet("property/active")]
        public ICollection<Address> GetAllActiveByPropertyId()
        {
            var propertyId = GetPropertyId();
            return _addressService.GetAllActiveByPropertyId(propertyId);
        }

        [HttpPut("delete/{id}")]
        public void Delete(long id)
        {
            var existing = _addressService.GetById(id);
            if (existing == null || existing.PropertyId != GetPropertyId())
                return;
            _addressService.Delete(id);
        }

        [HttpPut]
        public void Update([FromBody] Address address)
        {
            // A body without an AddressId is looked up with id 0.
            var existing = _addressService.GetById(address.AddressId ?? 0);
            if (existing == null || existing.PropertyId != GetPropertyId())
                return;
            // The stored PropertyId is copied onto the incoming body, so an update cannot move the
            // address to another property even if the body names one.
            address.PropertyId = existing.PropertyId;
            _addressService.Update(address);
        }
    }
}
