/*
 * Serves the full list of business types through one authorized GET at api/BusinessType/getall. No
 * caller data is passed to IBusinessTypeService, and the list is returned as the service gives it,
 * with no filtering here.
 */
using System.Collections.Generic;
using LorveNo.Domain.DTO;
using LorveNo.Domain.Services;
using LorveNo.Parsers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using LorveNo.Domain.Models;

namespace LorveNo.Application.Controllers
{
    [Authorize]
    [Route("api/[controller]")]
    public class BusinessTypeController : BaseController
    {
        private readonly IBusinessTypeService _businessTypeService;

        public BusinessTypeController(IBusinessTypeService businessTypeService)
        {
            _businessTypeService = businessTypeService;
        }

        [HttpGet("getall")]
        public ICollection<BusinessType> GetAll()
        {
            return _businessTypeService.GetAll();
        }
    }
}
