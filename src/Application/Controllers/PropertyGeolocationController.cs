/*
 * Returns the property for a given area within the caller's PropertyId claim, leaving the lookup
 * to IGeolocationService along with the caller's username.
 */
using LorveNo.Domain.Models;
using LorveNo.Domain.Services;
using Microsoft.AspNetCore.Mvc;

namespace LorveNo.Application.Controllers
{
    

    [Route("api/[controller]")]
    public partial class PropertyGeolocationController : BaseController
    {
        private readonly IGeolocationService _geolocationService;

        public PropertyGeolocationController(IGeolocationService geolocationService)
        {
            this._geolocationService = geolocationService;
        }

        [HttpGet("{areaId}")]
        public Property Get(long areaId)
        {
            // A request without the PropertyId claim stops here with UnauthorizedException before
            // the service is reached.
            var propertyId = this.GetPropertyId();
            return this._geolocationService.GetProperty(propertyId, areaId, this.GetUser().Username);
        }
    }
}
