/*
 * Exposes one POST endpoint, behind the Authorize attribute, that reads a trajectory id and three
 * numeric thresholds from form fields and passes them to ApplyCbSmot on the injected service,
 * returning its cluster list as the response.
 */
using System;
using System.Collections.Generic;
using LorveNo.Domain.Knowlodge;
using LorveNo.Domain.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace LorveNo.Application.Controllers
{
    [Route("api/[controller]"), Authorize]
    public class ConcentrationController : BaseController
    {
        private readonly IKnowlodgeService _knowlodgeService;

        public ConcentrationController(
            IKnowlodgeService knowlodgeService
        )
        {
            this._knowlodgeService = knowlodgeService;
        }
        
       // POST api/concentration/apply - ApplyCbSmot
       [HttpPost("apply")]
       public List<ClusterPoints> Apply()
       {
           // A non-numeric value in any of these fields makes its Convert call throw before the
           // service is reached.
           int trajectorId = Convert.ToInt32(Request.Form["trajectory[id]"].ToString());
           int minTime = Convert.ToInt32(Request.Form["MinTime"].ToString());
           double avgSpeed = Convert.ToDouble(Request.Form["AvgSpeed"].ToString());
           double maxSpeed = Convert.ToDouble(Request.Form["MaxSpeed"].ToString());
           
           return  _knowlodgeService.ApplyCbSmot(trajectorId, minTime, avgSpeed, maxSpeed);
       }        
    }
}
