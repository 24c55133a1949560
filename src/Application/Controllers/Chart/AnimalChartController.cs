/*
 * Serves chart data for the caller's property. Four pie-chart breakdowns of animal counts come
 * from the animal service, and a weight line chart for one animal comes from the weight history
 * service. Each action only resolves the property id from the request context and passes it on.
 */
using LorveNo.Domain.DTO;
using LorveNo.Domain.DTO.Chart;
using LorveNo.Domain.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;

namespace LorveNo.Application.Controllers.Chart
{
    [Authorize]
    [Route("api/[controller]")]
    public class AnimalChartController: BaseController
    {
        private readonly IAnimalService _animalService;
        private readonly IHistoryWeightService _historyWeightService;

        public AnimalChartController(IAnimalService animalService, IHistoryWeightService historyWeightService)
        {
            _animalService = animalService;
            _historyWeightService = historyWeightService;
        }

        /// <summary>
        /// The gender, subspecies, pelage and age actions all return the same DataPieChartDTO
        /// collection and differ only in the service method they call.
        /// </summary>
        [HttpGet("gender")]
        public ICollection<DataPieChartDTO> GetCountByGender()
        {
            var propertyId = GetPropertyId();
            return _animalService.GetCountByGender(propertyId);
        }

        [HttpGet("subspecies")]
        public ICollection<DataPieChartDTO> GetCountBySubSpecies()
        {
            var propertyId = GetPropertyId();
            return _animalService.GetCountBySubSpecies(propertyId);
        }

        [HttpGet("pelage")]
        public ICollection<DataPieChartDTO> GetCountByPelages()
        {
            var propertyId = GetPropertyId();
            return _animalService.GetCountByPelages(propertyId);
        }

        [HttpGet("age")]
        public ICollection<DataPieChartDTO> GetCountByAge()
        {
            var propertyId = GetPropertyId();
            return _animalService.GetCountByAge(propertyId);
        }

        [HttpGet("weighing/{animalId}")]
        public LineChartDTO GetWeighing(long animalId)
        {
            var propertyId = GetPropertyId();
            // The animal id from the route is passed together with the caller's property id.
            return _historyWeightService.ChartByAnimal(animalId, propertyId);
        }
    }
}
