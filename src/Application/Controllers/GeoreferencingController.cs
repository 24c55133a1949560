/*
 * Provides one authorized GET that returns a georeferencing record by id from
 * IGeoreferencingService, and the controller adds no account or property scoping.
 */
using LorveNo.Domain.Models;
using LorveNo.Domain.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace LorveNo.Application.Controllers
{
    [Authorize]
    [Route("api/[controller]")]
    public class GeoreferencingController : BaseController
    {
        private readonly IGeoreferencingService _georeferencingService;

        public GeoreferencingController(IGeoreferencingService georeferencingService)
        {
            _georeferencingService = georeferencingService;
        }

        [HttpGet("{id}")]
        public Georeferencing Get(long id)
        {
            return _georeferencingService.GetById(id);
        }
    }
}
