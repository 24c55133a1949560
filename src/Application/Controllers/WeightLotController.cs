/*
 * Records and edits weighings of whole lots. It mirrors the animal weighing controller but builds
 * a HistoryLot of input type Lot. Post passes that to CreateLot with the account and property ids,
 * and List asks for the property's Lot-type weight history. Get and Put take only an id or body
 * and pass no property here.
 */
using LorveNo.Domain.Services;
using LorveNo.Domain.Enums;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using LorveNo.Domain.DTO;
using LorveNo.Domain.Models;
using LorveNo.Parsers;
using System.Collections.Generic;

namespace LorveNo.Application.Controllers
{
    [Authorize]
    [Route("api/[controller]")]
    public class WeightLotController : BaseController
    {
        private readonly IHistoryWeightService _historyWeightService;

        public WeightLotController(IHistoryWeightService historyWeightService)
        {
            _historyWeightService = historyWeightService;
        }

        [HttpPost("list")]
        public DataTableResponseDTO List()
        {
            var propertyId = GetPropertyId();
            var request = DataTableParser.FormPost(Request.Form);
            return _historyWeightService.ListDataTable(request, propertyId, InputTypeEnum.Lot);
        }

        [HttpPost]
        public HistoryWeight Post([FromBody] WeightLotDTO weightDTO)
        {
            // Only the lot's Id is copied from the DTO, so a body without Lot throws when its Id
            // is read. The user is identified only by username, and the entry is tagged as a
            // Weight record of input type Lot.
            var weightAnimal = new HistoryWeight {
                Weight = weightDTO.Weight,
                DateWeighing = weightDTO.DateWeighing,
                History = new HistoryLot {
                    Lot = new Lot { Id = weightDTO.Lot.Id },
                    HistoryType = HistoryTypeEnum.Weight,
                    InputType = InputTypeEnum.Lot,
                    User = new User{
                        Username = GetUser().Username
                    }
                }
            };

            var account = GetAccount();
            return _historyWeightService.CreateLot(weightAnimal, account.Id, GetPropertyId());
        }

        [HttpGet("{id}")]
        public HistoryLotWeight Get(long id)
        {
            // The id goes to GetLotWeight alone, with no property or user check in this
            // controller.
            return _historyWeightService.GetLotWeight(id);
        }

        [HttpPut]
        public void Update([FromBody] HistoryLotWeight historyLotWeight)
        {
            // The posted HistoryLotWeight is handed to the service unchanged, and the call returns
            // nothing.
            _historyWeightService.UpdateLotWeight(historyLotWeight);
        }
    }
}
