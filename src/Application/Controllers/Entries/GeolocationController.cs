/*
 * Returns stored positions to signed-in users: either every point of one trajectory, or the latest
 * points for the caller's property reduced to latitude/longitude pairs.
 */
using System.Collections.Generic;
using System.Linq;
using LorveNo.Application.Parsers;
using LorveNo.Domain.Models;
using LorveNo.Domain.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;


namespace LorveNo.Application.Controllers.Entries
{
    [Authorize]
    [Route("api/[controller]")]
    public class GeolocationController : BaseController
    {
        private readonly IGeolocationService _geolocationService;

        public GeolocationController(IGeolocationService geolocationService)
        {
            _geolocationService = geolocationService;
        }

        [HttpGet("{trajectoryId}")]
        public ICollection<Geolocation> GetGeoLocations(long trajectoryId)
        {
            return _geolocationService.GetGeoLocations(trajectoryId);
        }

        [HttpGet("getlast/{numberOfGeolocations}")]
        public JsonResult GetLastGeolocations(long NumberOfGeolocations)
        {
            var propertyId = GetPropertyId();
            // Results are sorted newest first, and Y is emitted as latitude and X as longitude. A
            // point with X 10 and Y 20 is serialized by Json as {latitude: 20, longitude: 10}.
            var result = _geolocationService.GetLastGeolocations(NumberOfGeolocations, propertyId)
                .OrderByDescending(x =>  x.DateTimeEvent)
                .Select(s => new {
                latitude = s.Coordinate.Y,
                 longitude = s.Coordinate.X });
            return Json(result);
        }
    }
}
