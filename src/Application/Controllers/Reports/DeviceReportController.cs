/*
 * Serves the device report as a paged grid list and as an xlsx or PDF download, both through
 * IDeviceService. The list reads its filter from JSON in the posted form and passes the caller's
 * property id and UTC offset to Report. The download builds the filter from route segments and
 * passes the property id parsed from the route to DownloadReport.
 */
using LorveNo.Domain.DTO;
using LorveNo.Domain.DTO.Reports;
using LorveNo.Domain.DTO.Reports.Filter;
using LorveNo.Domain.Services;
using LorveNo.Parsers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Linq;

namespace LorveNo.Application.Controllers.Reports
{
    [Route("api/[controller]")]
    public class DeviceReportController : BaseController
    {
        private readonly IDeviceService _deviceService;

        public DeviceReportController(
            IDeviceService deviceService
        )
        {
            this._deviceService = deviceService;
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
            // The converter makes dates inside the filter JSON parse day first, then month, then
            // year, with 24-hour time; text in another layout is rejected during deserialization.
            DeviceFilterReport filterReport = 
                JsonConvert.DeserializeObject<DeviceFilterReport>(jsonString, new IsoDateTimeConverter
                {
                    DateTimeFormat = "dd/MM/yyyy HH:mm:ss"
                });

            // The property id and the caller's UTC offset go as separate arguments, so the filter
            // JSON does not choose them.
            var report = _deviceService.Report(filterReport, dataDTO.Length, dataDTO.Start, GetPropertyId(), GetOffsetUTC());
            var response = new DataTableResponseDTO()
            {
                Data = report,
                Draw = dataDTO.Draw
            };

            // Count on the first row stands for the total of matching rows; a null or empty page
            // gives 0 and therefore PagesTotal 0.
            if (report != null && report.Count > 0)
                response.RecordsFiltered = report.First().Count;
            else
                response.RecordsFiltered = 0;

            // Ceiling division: 41 rows with Length 20 gives 2.05, so 3 pages.
            response.PagesTotal = Convert.ToInt32(Math.Ceiling((double)response.RecordsFiltered / (double)dataDTO.Length));

            return response;
        }

        // GET api/<controller>/reportoutput
        [HttpGet("reportoutput/{language}/{output}/{periodOption}/{hlInactiveDevices}/{inactiveDays}/{startDate}/{endDate}/{property}"), AllowAnonymous]
        public Microsoft.AspNetCore.Mvc.FileResult ReportOutput(string language, string output, string periodOption, string hlInactiveDevices, string inactiveDays,
            string startDate, string endDate, string property)
        {
            // long.Parse throws on non-numeric text; the id is passed beside the filter, not
            // stored in it.
            long propertyId = long.Parse(property);

            // Convert.ToBoolean accepts only "true" or "false" in any letter case and throws
            // FormatException otherwise.
            var reportFilter = new DeviceFilterReport()
            {
                PeriodOption = Convert.ToInt32(periodOption),
                HighlightInactiveDevices = Convert.ToBoolean(hlInactiveDevices),
                InactiveDays = Convert.ToInt32(inactiveDays),
                Language = language
            };

            // Start and end dates are parsed only when PeriodOption is 2, using Convert.ToDateTime
            // under the current culture; for other values the date segments are ignored.
            if (reportFilter.PeriodOption == 2)
            {
                reportFilter.StartDate = Convert.ToDateTime(startDate);
                reportFilter.EndDate = Convert.ToDateTime(endDate);
            }

            // Only the exact text "xlsx" selects a spreadsheet, passed to the service as 0; any
            // other output gives a PDF, passed as 1.
            if (output.Equals("xlsx"))
            {
                var reportFile = this._deviceService.DownloadReport(reportFilter, 0, propertyId);
                var contentType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";

                return File(reportFile.Data, contentType, reportFile.Name + ".xlsx");
            }
            else
            {
                var reportFile = this._deviceService.DownloadReport(reportFilter, 1, propertyId);
                var contentType = "application/pdf";

                return File(reportFile.Data, contentType, reportFile.Name + ".pdf");
            }
        }
    }
}
