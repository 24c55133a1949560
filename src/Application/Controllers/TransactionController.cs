/*
 * Lists, reads and deletes transactions for the current property. The property id goes to
 * ITransactionService on every call, and reads and deletes also pass the current user's id.
 */
using LorveNo.Domain.DTO;
using LorveNo.Domain.Services;
using LorveNo.Domain.Enums;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using LorveNo.Domain.Models;
using LorveNo.Parsers;

namespace LorveNo.Application.Controllers
{
    [Authorize]
    [Route("api/[controller]")]
    public class TransactionController : BaseController
    {
        private readonly ITransactionService _transactionService;

        public TransactionController(
            ITransactionService transactionService)
        {
            _transactionService = transactionService;
        }

        [HttpPost("list")]
        public DataTableResponseDTO List()
        {
            var propertyId = GetPropertyId();
            var request = DataTableParser.FormPost(Request.Form);
            return _transactionService.ListDataTable(request, propertyId);
        }

        [HttpGet("{id}")]
        public Transaction Get(long id)
        {
            var propertyId = GetPropertyId();
            var userId = GetUser().Id;
            // The lookup is narrowed by both property and user, so the record must match the
            // caller on both.
            return _transactionService.GetById(id, propertyId, userId);
        }

        [HttpDelete("{id}")]
        public void Delete(long id)
        {
            var propertyId = GetPropertyId();
            var userId = GetUser().Id;
            // Delete(id) takes only the id, so this lookup by property and user is what ties
            // removal to the caller. When nothing is found, the request ends with no body and no
            // error.
            var transaction = _transactionService.GetById(id, propertyId, userId);
            if (transaction == null)
                return;
            _transactionService.Delete(id);
        }
    }
}
