/*
 * Lists supplement types for the caller's account under api/SupplementType, calling
 * ISupplementService's GetAllSupplementType with the account id from GetAccount.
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
    public class SupplementTypeController : BaseController
    {
        private readonly ISupplementService _supplementService;

        public SupplementTypeController(ISupplementService supplementService)
        {
            _supplementService = supplementService;
        }

        [HttpGet]
        public ICollection<SupplementType> Get()
        {
            return _supplementService.GetAllSupplementType(GetAccount().Id);
        }
    }
}
