/*
 * Lists an animal's supplement records for a paged grid, for authenticated callers only. It passes
 * the parsed form post, the animal id from the route and the caller's property id to
 * ISupplementService.
 */
using LorveNo.Domain.DTO;
using LorveNo.Domain.Services;
using LorveNo.Parsers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace LorveNo.Application.Controllers.Reports
{
    [Authorize]
    [Route("api/[controller]")]
    public class SupplementReportController : BaseController
    {
        private readonly ISupplementService _supplementService;

        public SupplementReportController(
            ISupplementService supplementService
        )
        {
            this._supplementService = supplementService;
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

            // The service builds the whole grid response, including paging counts, and it is
            // returned here unchanged.
            return this._supplementService.SupplementReport(dataDTO, animalId, propertyId);
        }
    }
}
