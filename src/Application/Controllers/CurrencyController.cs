/*
 * Serves read-only currency lookups through ICurrencyService: one currency by code, all
 * currencies, and all currencies fetched with the caller's property id.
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
    public class CurrencyController : BaseController
    {

        private readonly ICurrencyService _currencyService;

        public CurrencyController(ICurrencyService currencyService)
        {
            _currencyService = currencyService;
        }
        /// <summary>
        /// The literal GetAll routes below win over this {code} template when a path matches both.
        /// </summary>
        [HttpGet("{code}")]
        public Currency Get(string code)
        {
            return _currencyService.GetByCode(code);
        }

        [HttpGet("GetAll")]
        public ICollection<Currency> GetAll()
        {
            return _currencyService.GetAll();
        }

        /// <summary>
        /// Calls the service's GetAll overload with the caller's property id, which is the only
        /// difference from the plain GetAll endpoint.
        /// </summary>
        [HttpGet("getAllWithOneSelected")]
        public ICollection<Currency> GetAllWithOneSelected()
        {
            return _currencyService.GetAll(GetPropertyId());
        }
    }
}
