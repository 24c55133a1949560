using LorveNo.Domain.DTO;
using LorveNo.Domain.Services;
using LorveNo.Parsers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;

namespace LorveNo.Application.Controllers.Reports
{
    [Authorize]
    [Route("api/[controller]")]
    public class DrugReportController : BaseController
    {
        private readonly IDrugService _drugService;

        public DrugReportController(
            IDrugService drugService
        )
        {
            this._drugService = drugService;
        }

        // POST api/<controller>/list/{animalId} - List
        [HttpPost("list/{animalId}")]
        public DataTableResponseDTO DrugList(long animalId)
        {
            long propertyId = GetPropertyId();

            // get draw, start, length, search value and column sort index from form post
            var form = Request.Form;

            // parse the received content
            DataTableRequestDTO dataDTO = DataTableParser.FormPost(form);

            // Paging, totals and the response are all built by the service, unlike the other
            // report lists; the property comes from the caller, not the form.
            return this._drugService.DrugReport(dataDTO, animalId, propertyId);
        }
    }
}
