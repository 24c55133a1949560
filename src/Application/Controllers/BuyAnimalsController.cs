/*
 * Lists buy-side animals and records buy transactions for the property named in the caller's
 * claims. Every action calls GetPropertyId first, so a request without that claim fails before any
 * service work.
 */
using LorveNo.Domain.DTO;
using LorveNo.Domain.Enums;
using LorveNo.Domain.Models;
using LorveNo.Domain.Services;
using LorveNo.Parsers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace LorveNo.Application.Controllers
{
    [Authorize]
    [Route("api/[controller]")]
    public partial class BuyAnimalsController : BaseController
    {
        private readonly IAnimalService _animalService;
        private readonly ITransactionService _transactionService;

        public BuyAnimalsController(IAnimalService animalService, ITransactionService transactionService)
        {
            this._animalService = animalService;
            this._transactionService = transactionService;
        }

        /// <summary>
        /// Parses the DataTables fields from the posted form and lists the property's animals with
        /// BuySale 0 and no lot or slaughter filter.
        /// </summary>
        [HttpPost("list")]
        public DataTableResponseDTO List()
        {
            var propertyId = this.GetPropertyId();

            var dtRequest = DataTableParser.FormPost(this.Request.Form);
            return this._animalService.ListDataTable(dtRequest, propertyId, InLot: null, BuySale: (byte)0, Slaughtered: null);
        }

        /// <summary>
        /// PropertyId, UserId, Type and AnimalStatus are set on the server before Create, so client
        /// values for them are replaced and a new buy always starts with its animals in Quarantine.
        /// </summary>
        [HttpPost]
        public Transaction Post([FromBody]Transaction trans)
        {
            var propertyId = this.GetPropertyId();
            trans.PropertyId = propertyId;
            trans.UserId = this.GetUser().Id;
            trans.Type = TransactionTypeEnum.Buy;
            trans.AnimalStatus = AnimalStatusEnum.Quarantine;
            return this._transactionService.Create(trans);
        }

        [HttpPut]
        public Transaction Put([FromBody]Transaction trans)
        {
            var propertyId = this.GetPropertyId();
            trans.PropertyId = propertyId;
            trans.UserId = this.GetUser().Id;
            // Type is not set here, so the client's value reaches Update, while AnimalStatus is
            // reset to Quarantine.
            trans.AnimalStatus = AnimalStatusEnum.Quarantine;
            return this._transactionService.Update(trans);
        }
    }
}
