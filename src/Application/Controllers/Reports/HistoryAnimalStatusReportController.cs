/*
 * Serves the animal status history report in two ways: a POST list endpoint that feeds a paged
 * data-table grid, and an anonymous GET endpoint that returns the report as an XLSX or PDF file.
 * The list path parses the posted form into paging fields plus a JSON filter and asks the service
 * for one slice. It then derives the filtered-record and page totals from that slice. The download
 * path builds the same filter type from URL segments and uses a property id taken from the URL
 * rather than from GetPropertyId.
 */
using LorveNo.Domain.DTO;
using LorveNo.Domain.DTO.Reports;
using LorveNo.Domain.DTO.Reports.Filter;
using LorveNo.Domain.Models;
using LorveNo.Domain.Services;
using LorveNo.Parsers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using System;
using System.Linq;


namespace LorveNo.Application.Controllers.Reports
{
    [Route("api/[controller]")]
    public class HistoryAnimalStatusReportController : BaseController
    {
        private readonly IHistoryAnimalStatusService _historyAnimalStatusService;

        public HistoryAnimalStatusReportController(
            IHistoryAnimalStatusService historyAnimalStatusService
        )
        {
            this._historyAnimalStatusService = historyAnimalStatusService;
        }

        // POST api/<controller>/list - List
        [HttpPost("list")]
        public DataTableResponseDTO List()
        {
            long propertyId = GetPropertyId();

            // get draw, start, length, search value and column sort index from form post
            var form = Request.Form;

            // parse the received content
            DataTableRequestDTO dataDTO = DataTableParser.FormPost(form);

            // Filter carries the grid's filter as a JSON string; its property names must match
            // AnimalStatusFilterReport for deserialization to fill the object.
            var jsonString = dataDTO.Filter;
            AnimalStatusFilterReport filterReport = 
                JsonConvert.DeserializeObject<AnimalStatusFilterReport>(jsonString);

            // Length and Start from the parsed form are forwarded as the slice size and starting
            // position, together with the current property id.
            var report = _historyAnimalStatusService.Report(filterReport, dataDTO.Length, dataDTO.Start, propertyId);
            var response = new DataTableResponseDTO()
            {
                Data = report,
                Draw = dataDTO.Draw
            };

            // The filtered total is read from the Count property of the first returned row, not
            // from how many rows came back; a null or empty result reports 0.
            if (report != null && report.Count > 0)
                response.RecordsFiltered = report.First().Count;
            else
                response.RecordsFiltered = 0;

            // Pages round up: 45 filtered records at a Length of 10 give 4.5, so PagesTotal is 5.
            // A Length of 0 makes the quotient infinite or NaN, which Convert.ToInt32 rejects with
            // an OverflowException.
            response.PagesTotal = Convert.ToInt32(Math.Ceiling((double)response.RecordsFiltered / (double)dataDTO.Length));

            return response;
        }

        // GET api/<controller>/reportoutput
        [HttpGet("reportoutput/{output}/{animal}/{periodOption}/{startDate}/{endDate}/{property}/{language}"), AllowAnonymous]
        public Microsoft.AspNetCore.Mvc.FileResult ReportOutput(string output, string animal, string periodOption,
            string startDate, string endDate, string property, string language)
        {
            // long.Parse throws on a non-numeric property segment.
            long propertyId = long.Parse(property);

            var filter = new AnimalStatusFilterReport()
            {
                Animal = new Animal() { Id = Convert.ToInt64(animal) },
                PeriodOption = Convert.ToInt32(periodOption),
                Language = language
            };

            // Only PeriodOption 2 reads the date segments; for other options the segments must
            // still be present to match the route but are ignored.
            if (filter.PeriodOption == 2)
            {
                filter.StartDate = Convert.ToDateTime(startDate);
                filter.EndDate = Convert.ToDateTime(endDate);
            }

            // The comparison is exact and case-sensitive, so any output other than "xlsx" produces
            // a PDF.
            if (output.Equals("xlsx"))
            {
                // The second argument picks the format for the service: 0 goes with the
                // spreadsheet content type here, 1 with PDF below.
                var reportFile = this._historyAnimalStatusService.DownloadReport(filter, 0, propertyId);
                var contentType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";

                return File(reportFile.Data, contentType, reportFile.Name + ".xlsx");
            }
            else
            {
                var reportFile = this._historyAnimalStatusService.DownloadReport(filter, 1, propertyId);
                var contentType = "application/pdf";

                return File(reportFile.Data, contentType, reportFile.Name + ".pdf");
            }
        }

    }
}
