/*
 * Exposes authenticated CRUD endpoints under api/Menu. Each one passes Menu bodies and ids
 * straight to IMenuService and returns its result unchanged. No account or property scoping is
 * applied in this controller.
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
    public class MenuController : BaseController
    {
        private readonly IMenuService _menuService;

        public MenuController(IMenuService menuService)
        {
            _menuService = menuService;
        }

        [HttpPost]
        public Menu Post([FromBody] Menu Menu)
        {
            return _menuService.Create(Menu);
        }

        [HttpPut]
        public Menu Put([FromBody] Menu Menu)
        {
            return _menuService.Update(Menu);
        }

        [HttpDelete("{id}")]
        public void Delete(long id)
        {
            _menuService.Delete(id);
        }

        [HttpGet("getall")]
        public ICollection<Menu> GetAll()
        {
            // Returns only the Values of what the service's GetAll yields, so any keys the menus
            // are indexed by are dropped from the response.
            return _menuService.GetAll().Values;
        }
    }
}
