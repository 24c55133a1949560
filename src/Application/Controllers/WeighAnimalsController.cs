/*
 * Records and edits weighings of single animals. Post wraps the weight and date from WeightDTO in
 * a HistoryAnimal that is marked as a Weight entry of input type Animal. It then passes that to
 * CreateAnimal with the account and property ids. List asks the same service for the property's
 * Animal-type weight history. Get and Put take only an id or body and pass no property here.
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
    public class WeighAnimalsController : BaseController
    {
        private readonly IHistoryWeightService _historyWeightService;

        public WeighAnimalsController(IHistoryWeightService historyWeightService)
        {
            _historyWeightService = historyWeightService;
        }

        [HttpPost("list")]
        public DataTableResponseDTO List()
        {
            var propertyId = GetPropertyId();
            var request = DataTableParser.FormPost(Request.Form);
            return _historyWeightService.ListDataTable(request, propertyId, InputTypeEnum.Animal);
        }

        [HttpPost]
        public HistoryWeight Post([FromBody] WeightDTO weightDTO)
        {
            // Only the animal's Id is copied from the DTO, so the service receives a bare
            // reference rather than animal data, and a body without Animal throws when its Id is
            // read. The user is identified only by username.
            var weightAnimal = new HistoryWeight {
                Weight = weightDTO.Weight,
                DateWeighing = weightDTO.DateWeighing,
                History = new HistoryAnimal {
                    Animal = new Animal { Id = weightDTO.Animal.Id },
                    HistoryType = HistoryTypeEnum.Weight,
                    InputType = InputTypeEnum.Animal,
                    User = new User{
                        Username = GetUser().Username
                    }
                }
            };

            var account = GetAccount();
            return _historyWeightService.CreateAnimal(weightAnimal, account.Id, GetPropertyId());
        }

        [HttpGet("{id}")]
        public HistoryAnimalWeight Get(long id)
        {
            // The id goes to GetAnimalWeight alone, with no property or user check in this
            // controller.
            return _historyWeightService.GetAnimalWeight(id);
        }

        [HttpPut]
        public void Update([FromBody] HistoryAnimalWeight historyAnimalWeight)
        {
            // The posted HistoryAnimalWeight is handed to the service as is, and nothing is
            // returned to the client.
            _historyWeightService.UpdateAnimalWeight(historyAnimalWeight);
        }
    }
}
