using LorveNo.Domain.DTO.Indicator;
using LorveNo.Domain.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace LorveNo.Application.Controllers.Indicator
{
    /// <summary>
    /// Neither action passes a property id; the trajectory id alone selects the data used in the
    /// calculation.
    /// </summary>
    [Authorize]
    [Route("api/[controller]")]
    public class MonitoringIndicatorController : BaseController
    {
        private readonly ITrajectoryService _trajectoryService;

        public MonitoringIndicatorController(ITrajectoryService trajectoryService)
        {
            _trajectoryService = trajectoryService;
        }

        /// <summary>
        /// Calcula a proximidade de um animal baseado em uma trajetória informada por período do dia(Dia/Noite)
        /// </summary>
        /// <returns></returns>
        [HttpGet("approximateDistanceByTimeOfDay/{trajectoryId}")]
        public MonitoringIndicatorDTO ApproximateDistanceByTimeOfDay(long trajectoryId)
        {
            return _trajectoryService.ApproximateDistanceByTimeOfDay(trajectoryId);
        }

        /// <summary>
        /// Calcula a proximidade de um animal baseado em uma trajetória informada por dia
        /// </summary>
        /// <returns></returns>
        [HttpGet("approximateDistanceDuringDay/{trajectoryId}")]
        public MonitoringIndicatorDTO ApproximateDistanceDuringDay(long trajectoryId)
        {
            return _trajectoryService.ApproximateDistanceDuringDay(trajectoryId);
        }
    }
}
