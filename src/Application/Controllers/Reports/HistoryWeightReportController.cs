/*
 * Serves the weighing history report in two ways: a POST list endpoint that feeds a paged
 * data-table grid, and an anonymous GET endpoint that returns the report as an XLSX or PDF file.
 * The list path parses the posted form into paging fields plus a JSON filter, requests one slice
 * from the service, and derives filtered and page totals from it. The download path rebuilds the
 * filter from URL segments, choosing an animal or a lot by TypeOption and reading dates only for
 * one period option.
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
    public class HistoryWeightReportController : BaseController
    {
        private readonly IHistoryWeightService _historyWeightService;

        public HistoryWeightReportController(
            IHistoryWeightService historyWeightService
        )
        {
            this._historyWeightService = historyWeightService;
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
            // WeighingFilterReport for deserialization to fill the object.
            var jsonString = dataDTO.Filter;
            WeighingFilterReport filterReport = 
                JsonConvert.DeserializeObject<WeighingFilterReport>(jsonString);

            // Length and Start from the parsed form are forwarded as the slice size and starting
            // position, with the property id from GetPropertyId.
            var report = _historyWeightService.Report(filterReport, dataDTO.Length, dataDTO.Start, propertyId);
            var response = new DataTableResponseDTO()
            {
                Data = report,
                Draw = dataDTO.Draw
            };

            // The filtered total comes from the Count property of the first returned row, not from
            // the number of rows; a null or empty result reports 0.
            if (report != null && report.Count > 0)
                response.RecordsFiltered = report.First().Count;
            else
                response.RecordsFiltered = 0;

            // Pages round up: 23 filtered records at a Length of 10 give 2.3, so PagesTotal is 3.
            // A Length of 0 yields infinity or NaN, and Convert.ToInt32 then throws an
            // OverflowException.
            response.PagesTotal = Convert.ToInt32(Math.Ceiling((double)response.RecordsFiltered / (double)dataDTO.Length));

            return response;
        }

        // GET api/<controller>/reportoutput
        [HttpGet("reportoutput/{output}/{propertyId}/{typeOption}/{periodOption}/{animalId}/{lotId}/{startDate}/{endDate}/{language}"), AllowAnonymous]
        public Microsoft.AspNetCore.Mvc.FileResult ReportOutput(string output, string propertyId, string typeOption, string periodOption,
            string animalId, string lotId, string startDate, string endDate, string language)
        {
            // Every segment is part of the route, so each must be present in the URL even when its
            // value goes unused.
            var filter = new WeighingFilterReport()
            {
                TypeOption = Convert.ToInt32(typeOption),
                PeriodOption = Convert.ToInt32(periodOption),
                Language = language
            };

            // TypeOption 1 sets only Animal; every other value sets only Lot, so the unused id
            // segment is never parsed.
            if (filter.TypeOption == 1)
            {
                filter.Animal = new Animal() { Id = Convert.ToInt64(animalId) };
            }
            else
            {
                filter.Lot = new Lot() { Id = Convert.ToInt64(lotId) };
            }

            // Dates are parsed only for PeriodOption 2; Convert.ToDateTime uses the server's
            // current culture to read them.
            if (filter.PeriodOption == 2)
            {
                filter.StartDate = Convert.ToDateTime(startDate);
                filter.EndDate = Convert.ToDateTime(endDate);
            }

            // The comparison is exact and case-sensitive, so any output other than "xlsx" produces
            // a PDF.
            if (output.Equals("xlsx"))
            {
                // Format code 0 goes with the spreadsheet content type and 1 with PDF; long.Parse
                // throws on a non-numeric property segment.
                var reportFile = this._historyWeightService.DownloadReport(filter, 0, long.Parse(propertyId));
                var contentType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";

                return File(reportFile.Data, contentType, reportFile.Name + ".xlsx");
            }
            else
            {
                var contentType = "application/pdf";
                var reportFile = this._historyWeightService.DownloadReport(filter, 1, long.Parse(propertyId));

                return File(reportFile.Data, contentType, reportFile.Name + ".pdf");
            }
        }

    }
}
