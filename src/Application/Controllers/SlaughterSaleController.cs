/*
 * Records slaughter sales as transactions and lists the property's animals for them. List asks
 * IAnimalService for the property's animals using fixed extra arguments. Post and Put fill the
 * property, user and status fields on the server side before handing the transaction to
 * ITransactionService.
 */
using System;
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
    public class SlaughterSaleController : BaseController
    {
        private readonly IAnimalService _animalService;
        private readonly ITransactionService _transactionService;

        public SlaughterSaleController(IAnimalService animalService,
            ITransactionService transactionService)
        {
            _animalService = animalService;
            _transactionService = transactionService;
        }

        [HttpPost("list")]
        public DataTableResponseDTO List()
        {
            var propertyId = GetPropertyId();
            var request = DataTableParser.FormPost(Request.Form);
            // The three trailing arguments are the same on every call. The cast makes the literal
            // match the nullable byte parameter.
            return _animalService.ListDataTable(request, propertyId, null, (byte?)1, true);
        }

        [HttpPost]
        public Transaction Post([FromBody] Transaction trans)
        {
            var propertyId = GetPropertyId();
            trans.PropertyId = propertyId;
            trans.UserId = GetUser().Id;
            // Post forces the Sale type and the Slaughtered status, overriding whatever the body
            // held.
            trans.Type = TransactionTypeEnum.Sale;
            trans.AnimalStatus = AnimalStatusEnum.Slaughtered;
            return _transactionService.Create(trans);
        }

        [HttpPut]
        public Transaction Put([FromBody] Transaction trans)
        {
            var propertyId = GetPropertyId();
            trans.PropertyId = propertyId;
            trans.UserId = GetUser().Id;
            // Put sets Slaughtered again but leaves Type as sent, so an update keeps the
            // transaction type from the body.
            trans.AnimalStatus = AnimalStatusEnum.Slaughtered;
            return _transactionService.Update(trans);
        }
    }
}
