/*
 * Read-only endpoints under api/Profile that return one profile by id, or all profiles, straight
 * from IProfileService, with no account filtering in this controller.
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
    public class ProfileController : BaseController
    {
        private readonly IProfileService _profileService;

        public ProfileController(IProfileService profileService)
        {
            _profileService = profileService;
        }

        [HttpGet("{id}")]
        public Profile Get(long id)
        {
            return _profileService.GetById(id);
        }

        [HttpGet]
        public ICollection<Profile> GetAll()
        {
            // Returns the service's collection as is; the caller's identity is not passed.
            return _profileService.GetAll();
        }
    }
}
