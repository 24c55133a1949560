/*
 * Exposes HTTP endpoints under api/Animal for creating, updating, deleting and querying animals,
 * handing each request to the injected animal service. The web create and update routes replace
 * the body's property with one built from the caller's property id and account. The "mobile"
 * routes keep the client's property and only overwrite its account. Most reads are scoped by the
 * current property id, and the list routes parse DataTables form posts before querying.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorveNo.Domain.DTO;
using LorveNo.Domain.Services;
using LorveNo.Domain.Enums;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using LorveNo.Domain.Models;
using LorveNo.Parsers;

namespace LorveNo.Application.Controllers
{
    [Authorize]
    [Route("api/[controller]")]
    public class AnimalController : BaseController
    {
        private readonly IAnimalService _animalService;

        public AnimalController(IAnimalService animalService)
        {
            _animalService = animalService;
        }

        [HttpPost]
        public Animal Post([FromBody] Animal animal)
        {
            // Any property sent in the body is discarded, so the stored property always comes from
            // the caller's context.
            animal.Property = new Property { Id = GetPropertyId(), Account = GetAccount() };
            return _animalService.Create(animal, GetUser());
        }

        [HttpPost("mobile")]
        public Animal PostMobile([FromBody] Animal animal)
        {
            // Unlike Post, the body's Property is kept and only its account is set; a body without
            // Property throws NullReferenceException here.
            animal.Property.Account = GetAccount();
            return _animalService.Create(animal, GetUser());
        }

        [HttpPost("postgroup")]
        public long PostGroup([FromBody] AnimalGroupDTO animals)
        {
            var propertyId = GetPropertyId();
            // One template animal is built from the group DTO and tied to the current property
            // (without an account, unlike Post); the service receives Quantity separately to
            // create the group.
            var animal = new Animal(animals) { Property = new Property { Id = propertyId } };
            return _animalService.CreateGroup(animals.Quantity, animal, GetUser());
        }

        [HttpPut]
        public Animal Put([FromBody] Animal animal)
        {
            animal.Property = new Property { Id = GetPropertyId(), Account = GetAccount() };
            return _animalService.Update(animal, GetUser());
        }

        [HttpPut("mobile")]
        public Animal PutMobile([FromBody] Animal animal)
        {
            // Same rule as PostMobile: the body must carry a Property, whose account is
            // overwritten.
            animal.Property.Account = GetAccount();
            return _animalService.Update(animal, GetUser());
        }

        [HttpDelete("{id}")]
        public void Delete(long id)
        {
            var account = GetAccount();
            _animalService.Delete(id, account.Id, GetUser());
        }

        [HttpGet("{id}")]
        public Animal Get(long id)
        {
            var account = GetAccount();
            var propertyId = GetPropertyId();
            // The lookup is limited to the caller's account.
            var animal = _animalService.GetById(id, account.Id);
            // The property check then hides animals from other properties of the same account, or
            // with no property, by returning null.
            if (animal == null || animal.Property == null || animal.Property.Id != propertyId)
                return null;
            return animal;
        }

        [HttpGet]
        public ICollection<Animal> GetAll()
        {
            var propertyId = GetPropertyId();
            // GenderEnum.Default and a null date are the same values the gendered overload sends
            // when no gender is given.
            return _animalService.GetAll(propertyId, GenderEnum.Default, null);
        }

        [HttpGet("getAllWithDescription")]
        public ICollection<Animal> GetAllWithDescription()
        {
            var propertyId = GetPropertyId();
            return _animalService.GetAllWithDescription(propertyId);
        }

        [HttpGet("getAllWithDescriptionAndWeight")]
        public ICollection<Animal> GetAllWithDescriptionAndWeight()
        {
            var propertyId = GetPropertyId();
            return _animalService.GetAllWithDescriptionAndWeight(propertyId);
        }

        [HttpGet("animalsWithTwoOrMoreWeights/{day}/{month}/{year}/")]
        public ICollection<Animal> GetAnimalsWithTwoOrMoreWeights(int day, int month, int year)
        {
            // The date is midnight plus one millisecond UTC; an impossible date such as day 31,
            // month 2 makes the DateTime constructor throw ArgumentOutOfRangeException.
            var dateTime = new DateTime(year, month, day, 0, 0, 0, 1, DateTimeKind.Utc);
            return _animalService.GetAnimalsWithTwoOrMoreWeights(GetPropertyId(),dateTime);
        }

        [HttpGet("getall/{gender?}")]
        public ICollection<Animal> GetAll(GenderEnum? gender)
        {
            var propertyId = GetPropertyId();
            DateTime? year = null;
            // Only when a gender is given is a date passed, set to one year before the current
            // local time (not UTC, unlike the weights route).
            if (gender.HasValue)
            {
                var today = DateTime.Now;
                year = today.AddYears(-1);
            } 
            return _animalService.GetAll(propertyId, gender ?? GenderEnum.Default, year);
        }

        /// <summary>
        /// Returns the same lot list as GetByLotId, but wrapped in a DataTableResponseDTO with only
        /// Data set.
        /// </summary>
        [HttpPost("getbyLot/{LotId}")]
        public DataTableResponseDTO GetByLot(long LotId)
        {
            var propertyId = GetPropertyId();
            var an = new DataTableResponseDTO() 
            {
                Data = _animalService.GetByLot(LotId, propertyId)
            };
            return an;
        }

        [HttpGet("getByLotId/{LotId}")]
        public ICollection<Animal> GetByLotId(long LotId)
        {
            var propertyId = GetPropertyId();
            var an = _animalService.GetByLot(LotId, propertyId);
            return an;
        }

        [HttpPost("list")]
        public DataTableResponseDTO List()
        {
            var propertyId = GetPropertyId();
            // Request.Form requires a form-encoded body; other content types make it throw
            // InvalidOperationException.
            var request = DataTableParser.FormPost(Request.Form);
            return _animalService.ListDataTable(request, propertyId, null, null, null);
        }

        [HttpPost("list/{InLot}")]
        public DataTableResponseDTO ListInLot(bool InLot)
        {
            var propertyId = GetPropertyId();
            var request = DataTableParser.FormPost(Request.Form);
            // The route's InLot flag fills the slot that List leaves null.
            return _animalService.ListDataTable(request, propertyId, InLot, null, null);
        }

        [HttpPost("listbylot/{lotId}")]
        public ICollection<Animal> ListByLot(long lotId)
        {
            var propertyId = GetPropertyId();
            return _animalService.ListDataTableByLot(propertyId, lotId);
        }

        [HttpGet("geolocations/{start}/{end}/{animalId}")]
        public JsonResult GetGeoLocations(DateTime start, DateTime end, long animalId)
        {
            var propertyId = GetPropertyId();
            // Each result is projected to an object holding only Coordinate, so no other fields
            // reach the JSON.
            var geolocations = _animalService.GetGeoLocations(start, end, animalId, propertyId).Select(s => new { s.Coordinate });
            return Json(geolocations);
        }
    }
}
