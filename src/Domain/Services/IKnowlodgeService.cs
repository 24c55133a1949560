/*
 * One analysis over a trajectory returns a list of ClusterPoints.
 */
using LorveNo.Domain.DTO;
using LorveNo.Domain.Knowlodge;
using System.Collections.Generic;
using System.Diagnostics.Tracing;
using System.Threading.Tasks.Dataflow;
using Microsoft.AspNetCore.Localization.Routing;

namespace LorveNo.Domain.Services
{
    public interface IKnowlodgeService
    {
        /// <summary>
        /// Takes an int trajectory id, an int minimumTime, and two doubles, maxAvgSpeed and
        /// maxSpeed.
        /// </summary>
        List<ClusterPoints> ApplyCbSmot(int trajectoryId, int minimumTime, double maxAvgSpeed, double maxSpeed);
    }
}
