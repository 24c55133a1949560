/*
 * Exposes drug endpoints backed by IDrugService. Posted drugs are stamped with the caller's
 * account, and both the full list and the data-table list are scoped to that account's id. Read
 * and delete by id pass only the id, so the controller adds no account check to them.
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
    public class DrugController : BaseController
    {
        private readonly IDrugService _DrugService;

        public DrugController(IDrugService DrugService)
        {
            _DrugService = DrugService;
        }

        [HttpPost]
        public Drug Post([FromBody] Drug Drug)
        {
            // Overwrites any client-sent account so the drug is created under the caller's
            // account.
            Drug.Account = GetAccount();
            return _DrugService.Create(Drug);
        }

        [HttpPut]
        public Drug Put([FromBody] Drug Drug)
        {
            Drug.Account = GetAccount();
            return _DrugService.Update(Drug);
        }

        [HttpGet("{id}")]
        public Drug Get(int id)
        {
            return _DrugService.GetById(id);
        }

        /// <summary>
        /// A bare GET on the controller route returns all drugs for the caller's account.
        /// </summary>
        [HttpGet]
        public ICollection<Drug> GetAll()
        {
            long account = GetAccount().Id;
            return _DrugService.GetAll(account);
        }

        [HttpPost("list")]
        public DataTableResponseDTO List()
        {
            long account = GetAccount().Id;
            // Parses the posted form into a data-table request, which is then paired with the
            // account id.
            DataTableRequestDTO request = DataTableParser.FormPost(Request.Form);
            return _DrugService.ListDataTable(request, account);
        }

        [HttpDelete("{id}")]
        public void Delete(int id)
        {
            _DrugService.Delete(id);
        }
    }
}
