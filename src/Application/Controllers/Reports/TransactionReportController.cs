/*
 * Serves the transaction report as a paged grid list and as an xlsx or PDF download through
 * ITransactionService. The list deserializes the filter JSON from the form and stamps it with the
 * caller's property id. The download builds the filter from route segments, including the property
 * id and a customer or supplier id.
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
    public class TransactionReportController : BaseController
    {
        private readonly ITransactionService _transactionService;

        public TransactionReportController(
            ITransactionService transactionService
        )
        {
            this._transactionService = transactionService;
        }

        // POST api/<controller>/list - List
        [HttpPost("list")]
        public DataTableResponseDTO List()
        {
            // get draw, start, length, search value and column sort index from form post
            var form = Request.Form;

            // parse the received content
            DataTableRequestDTO dataDTO = DataTableParser.FormPost(form);
            
            var jsonString = dataDTO.Filter;
            // Filter must be a JSON object, because the result is used without a null check on the
            // next line.
            TransactionFilterReport filterReport = 
                JsonConvert.DeserializeObject<TransactionFilterReport>(jsonString);
            // Set after deserialization, so a PropertyId sent in the JSON is overwritten by the
            // caller's own.
            filterReport.PropertyId = GetPropertyId();

            var report = _transactionService.Report(filterReport, dataDTO.Length, dataDTO.Start);
            var response = new DataTableResponseDTO()
            {
                Data = report,
                Draw = dataDTO.Draw
            };

            // The first row's Count is taken as the filtered total; an empty or null page gives 0.
            if (report != null && report.Count > 0)
                response.RecordsFiltered = report.First().Count;
            else
                response.RecordsFiltered = 0;

            // Ceiling of filtered rows over page length: 30 rows at Length 10 is exactly 3 pages,
            // and 31 rows makes 4.
            response.PagesTotal = Convert.ToInt32(Math.Ceiling((double)response.RecordsFiltered / (double)dataDTO.Length));

            return response;
        }

        // GET api/<controller>/reportoutput
        [HttpGet("reportoutput/{output}/{tradingType}/{periodOption}/{propertyId}/{customerSupplierId}/{language}"), AllowAnonymous]
        public Microsoft.AspNetCore.Mvc.FileResult ReportOutput(string output, string tradingType, string periodOption,
            string propertyId, string customerSupplierId, string language)
        {           
            // No date range is read for this download; TradingType and PeriodOption are passed
            // through as numbers, and Convert.ToInt32 throws FormatException on non-numeric text.
            var reportFilter = new TransactionFilterReport()
            {
                TradingType = Convert.ToInt32(tradingType),
                PeriodOption = Convert.ToInt32(periodOption),
                PropertyId = long.Parse(propertyId),
                Language = language
            };

            // The CustomerSupplier object is always created, so the service gets a non-null
            // reference; its Id is assigned only when a value was bound, and Convert.ToInt64
            // throws on non-numeric text.
            reportFilter.CustomerSupplier = new CustomerSupplier();
            if (customerSupplierId != null) 
            {
                reportFilter.CustomerSupplier.Id = Convert.ToInt64(customerSupplierId);
            }

            // Only the exact text "xlsx" gives a spreadsheet (format 0); anything else gives a PDF
            // (format 1).
            if (output.Equals("xlsx"))
            {
                var reportFile = this._transactionService.DownloadReport(reportFilter, 0);
                var contentType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";

                return File(reportFile.Data, contentType, reportFile.Name + ".xlsx");
            }
            else
            {
                var reportFile = this._transactionService.DownloadReport(reportFilter, 1);
                var contentType = "application/pdf";

                return File(reportFile.Data, contentType, reportFile.Name + ".pdf");
            }
        }

    }
}
