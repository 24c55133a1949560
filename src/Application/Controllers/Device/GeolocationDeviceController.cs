/*
 * Takes position fixes from tracking devices in two forms and stores each one as a Geolocation
 * through the geolocation service. A JSON post is converted by GeolocationParse and tagged with
 * the name of the caller's property. A GET carries everything in the URL path and is tagged with
 * the property code it names.
 */
using System;
using System.Globalization;
using LorveNo.Domain.DTO;
using LorveNo.Domain.Models;
using LorveNo.Domain.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using LorveNo.Application.Parsers;

namespace LorveNo.Application.Controllers.Devices
{
    [Route("api/[controller]")]
    public class GeolocationDeviceController : BaseController
    {
        private readonly IGeolocationService _geolocationService;
        private readonly IAnimalService _animalService;

        public GeolocationDeviceController(IGeolocationService geolocationService, IAnimalService animalService)
        {
            _geolocationService = geolocationService;
            _animalService = animalService;
        }

        [HttpPost()]
        public void Post([FromBody] GeolocationDeviceDTO geolocationDevice)
        {
            var geolocation = GeolocationParse.ParseDTO(geolocationDevice);
            var propertyId = GetPropertyId();
            // The property service is resolved from the request's service provider at call time
            // instead of being injected. Create receives that service's Name for the current
            // property id.
            _geolocationService.Create(geolocation, HttpContext.RequestServices.GetService<IPropertyService>().GetById(propertyId).Name);
        }

        [HttpGet("{propertyCode}/{serialNumber}/{dateTime}/{geolocation}")]
        public void Get(string propertyCode, string serialNumber, string dateTime, string geolocation)
        {
            if (!string.IsNullOrEmpty(propertyCode)
            && !string.IsNullOrEmpty(propertyCode)
            && !string.IsNullOrEmpty(propertyCode)
            && !string.IsNullOrEmpty(propertyCode))
            {
                try
                {
                    var geolocationObject = new Geolocation();
                    geolocationObject.DateTimeEvent = Convert.ToDateTime(dateTime);

                    // The animal is looked up by the device serial number, with 0 as the second
                    // argument.
                    geolocationObject.Animal = _animalService.GetByDeviceCode(serialNumber, 0);

                    // The coordinate segment is expected as "[x,y]". The brackets are removed and
                    // the comma becomes "|", so "[-47.1,-22.9]" turns into "-47.1|-22.9", which
                    // parses with invariant culture to X -47.1 and Y -22.9.
                    geolocation = geolocation.Replace("]", "").Replace("[", "");
                    geolocation = geolocation.Replace(",", "|");

                    var point = new Point();
                    point.X = double.Parse(geolocation.Split('|')[0], CultureInfo.InvariantCulture);
                    point.Y = double.Parse(geolocation.Split('|')[1], CultureInfo.InvariantCulture);
                    geolocationObject.Coordinate = point;
                    _geolocationService.Create(geolocationObject, propertyCode);
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }
    }
}
