/*
 * Serves ingredient endpoints through IIngredientService, stamping the caller's account on create
 * and update and passing its id to reads. Read by id and delete both look the ingredient up with
 * that account id. Delete returns without acting when that lookup yields null. GetAllDTO wraps the
 * account's full list in a DataTableResponseDTO without paging, and list builds a paged request
 * from posted form fields.
 */
using LorveNo.Domain.DTO;
using LorveNo.Domain.Models;
using LorveNo.Domain.Services;
using LorveNo.Parsers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;

namespace LorveNo.Application.Controllers
{
    [Authorize]
    [Route("api/[controller]")]
    public class IngredientController : BaseController
    {
        private readonly IIngredientService _ingredientService;

        public IngredientController(IIngredientService ingredientService)
        {
            _ingredientService = ingredientService;
        }

        [HttpPost]
        public Ingredient Post([FromBody] Ingredient ingredient)
        {
            Account account = GetAccount();
            ingredient.Account = account;
            return _ingredientService.Create(ingredient);
        }

        [HttpPut]
        public Ingredient Put([FromBody] Ingredient ingredient)
        {
            ingredient.Account = GetAccount();
            return _ingredientService.Update(ingredient);
        }

        [HttpGet("{id}")]
        public Ingredient Get(long id)
        {
            long account = GetAccount().Id;
            return _ingredientService.GetById(id, account);
        }

        [HttpPost("GetAllDTO")]
        public DataTableResponseDTO GetAllDTO()
        {
            long account = GetAccount().Id;
            var dataTable = new DataTableResponseDTO();

            var list = _ingredientService.GetAll(account);

            dataTable.Data = list;
            // PagesTotal is set to the item count because the whole list comes back in one
            // response; for example, 12 ingredients give PagesTotal 12.
            dataTable.PagesTotal = list.Count;

            return dataTable;
        }

        [HttpPost("list")]
        public DataTableResponseDTO List()
        {
            long account = GetAccount().Id;
            DataTableRequestDTO request = DataTableParser.FormPost(Request.Form);
            return _ingredientService.ListDataTable(request, account);
        }

        [HttpDelete("{id}")]
        public void Delete(int id)
        {
            long account = GetAccount().Id;
            // Looks the ingredient up under the caller's account first. A null result ends the
            // request with no delete and no error, so a missing id gets the same response as a
            // successful delete.
            if (_ingredientService.GetById(id, account) == null)
            {
                return;
            }
            _ingredientService.Delete(id);
        }
    }
}
