/*
 * Returns the full list of languages from ILanguageService on one authorized GET endpoint, and no
 * account or property is passed to the service.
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
    public class LanguageController : BaseController
    {
        private readonly ILanguageService _languageService;

        public LanguageController(ILanguageService languageService)
        {
            _languageService = languageService;
        }

        /// <summary>
        /// Trailing slashes do not affect route matching, so getall and getall/ reach this action.
        /// </summary>
        [HttpGet("getall/")]
        public ICollection<Language> GetAll()
        {
            return _languageService.GetAll();
        }
    }
}
