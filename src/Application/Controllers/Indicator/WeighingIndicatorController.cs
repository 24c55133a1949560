using System;
using System.Collections.Generic;
using LorveNo.Domain.Models;
using LorveNo.Domain.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace LorveNo.Application.Controllers.Indicator
{
    [Authorize]
    [Route("api/[controller]")]
    public class WeighingIndicatorController : BaseController
    {
        private readonly IAnimalService _animalService;
        private readonly IHistoryWeightService _historyWeightService;

        public WeighingIndicatorController(IAnimalService animalService, IHistoryWeightService historyWeightService)
        {
            _animalService = animalService;
            _historyWeightService = historyWeightService;
        }

        /// <summary>
        /// Retorna o peso médio por classificação de acordo com o gênero informado
        /// </summary>
        /// <returns></returns>
        [HttpGet("weightAverage/{gender}")]
        public IDictionary<string, double> WeightAverage(int gender)
        {
            // Gender is passed as a raw integer. The keys of the returned dictionary are
            // classification names.
            return _animalService.GetClassificationWeightAverage(GetPropertyId(), gender);
        }

        /// <summary>
        /// Retorna Quantidade de pesagens cada data passada
        /// </summary>
        /// <returns></returns>
        [HttpGet("numberOfWeights/{day}/{month}/{year}/")]
        public IDictionary<long, List<WeighingIndicator>> NumberOfWeightsByTime(int day, int month, int year)
        {
            // The date is midnight UTC plus one millisecond. An invalid day, month or year
            // combination throws ArgumentOutOfRangeException before the service is called.
            var date = new DateTime(year, month, day, 0, 0, 0, 1, DateTimeKind.Utc);
            return _historyWeightService.NumberOfWeightsByTime(GetPropertyId(), date);
        }

        /// <summary>
        /// Retorna Peso do animal pesados a cada dia
        /// </summary>
        /// <returns></returns>
        [HttpGet("animalWeightsByTime/{animalId}/{day}/{month}/{year}/")]
        public ICollection<WeighingIndicator> AnimalWeightsByTime(long animalId, int day, int month, int year)
        {
            var date = new DateTime(year, month, day, 0, 0, 0, 1, DateTimeKind.Utc);
            // The per-animal endpoints pass no property id, so the animal id alone selects the
            // weighings.
            return _historyWeightService.GetAnimalWeightsByTime(animalId, date);
        }

        /// <summary>
        /// Retorna Ganho/Perda de peso do animal em cada dia
        /// </summary>
        /// <returns></returns>
        [HttpGet("animalLossGainWeightByTime/{animalId}/{day}/{month}/{year}/")]
        public ICollection<WeighingIndicator> AnimalLossGainWeightByTime(long animalId, int day, int month, int year)
        {
            var date = new DateTime(year, month, day, 0, 0, 0, 1, DateTimeKind.Utc);
            return _historyWeightService.GetAnimalLossGainWeightByTime(animalId, date);
        }
    }
}
