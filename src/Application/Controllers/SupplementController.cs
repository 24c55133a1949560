/*
 * Handles supplements for the caller's account under api/Supplement. Writes replace the body's
 * Account with the one from GetAccount. Lookups, lists and table pages pass the account id, so
 * results stay within that account.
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
    public class SupplementController : BaseController
    {
        private readonly ISupplementService _supplementService;

        public SupplementController(ISupplementService supplementService)
        {
            _supplementService = supplementService;
        }

        [HttpPost]
        public Supplement Post([FromBody] Supplement supplement)
        {
            // Setting Account here discards any account the client posted.
            supplement.Account = GetAccount();
            return _supplementService.Create(supplement);
        }

        [HttpPut]
        public Supplement Put([FromBody] Supplement supplement)
        {
            supplement.Account = GetAccount();
            return _supplementService.Update(supplement);
        }

        [HttpGet("{id}")]
        public Supplement Get(long id)
        {
            var account = GetAccount();
            return _supplementService.GetById(id, account.Id);
        }

        [HttpGet]
        public ICollection<Supplement> GetAll()
        {
            var account = GetAccount();
            return _supplementService.GetAll(account.Id);
        }

        [HttpPost("list")]
        public DataTableResponseDTO List()
        {
            var account = GetAccount();
            DataTableRequestDTO parameters = DataTableParser.FormPost(Request.Form);
            // The form-posted table parameters plus the account id decide which page of
            // supplements is returned.
            return _supplementService.ListDataTable(parameters, account.Id);
        }

        [HttpDelete("{id}")]
        public void Delete(int id)
        {
            var account = GetAccount();
            // Deletion proceeds only when the account-scoped lookup finds the supplement.
            // Otherwise it returns silently, so the client cannot tell a missing id from one owned
            // by another account.
            if (_supplementService.GetById(id, account.Id) == null)
            {
                return;
            }
            _supplementService.Delete(id);
        }
    }
}
