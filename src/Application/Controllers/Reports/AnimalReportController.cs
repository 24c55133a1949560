/*
 * Serves animal report data two ways: as a paged grid list built from a form post whose Filter
 * field holds JSON, and as a spreadsheet or PDF download whose filter comes entirely from route
 * segments. Both paths fill an AnimalFilterReport and hand it to IAnimalService. The list calls
 * Report with the page length and start, and the download calls DownloadReport with 0 for xlsx or
 * 1 for PDF. The controller holds no state beyond the injected service.
 */
using LorveNo.Domain.DTO;
using LorveNo.Domain.DTO.Reports.Filter;
using LorveNo.Domain.Enums;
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
    public class AnimalReportController : BaseController
    {
        private readonly IAnimalService _animalService;

        public AnimalReportController(
            IAnimalService animalService
        )
        {
            this._animalService = animalService;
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

            // Filter must hold a JSON object for AnimalFilterReport, because the result is used on
            // the next steps without a null check.
            var jsonString = dataDTO.Filter;
            AnimalFilterReport filterAnimalReport =
                JsonConvert.DeserializeObject<AnimalFilterReport>(jsonString);

            // Assigned after deserialization, so any Property the client put in the JSON is
            // replaced and the report is scoped to the caller's property.
            filterAnimalReport.Property = new Property() { Id = propertyId };

            // Length is the page size and Start the offset of the first row, both as parsed from
            // the form.
            var lot = _animalService.Report(filterAnimalReport, dataDTO.Length, dataDTO.Start);

            var response = new DataTableResponseDTO()
            {
                Data = lot,
                Draw = dataDTO.Draw
            };

            // The first row's Count is taken as the total of matching rows across all pages; a
            // null or empty page gives 0.
            if (lot != null && lot.Count > 0)
                response.RecordsFiltered = lot.First().Count;
            else
                response.RecordsFiltered = 0;

            // Rounds up so a partial last page counts: 25 matches with Length 10 gives 2.5, and
            // the ceiling makes it 3.
            response.PagesTotal = Convert.ToInt32(Math.Ceiling((double)response.RecordsFiltered / (double)dataDTO.Length));

            return response;
        }

        // GET api/<controller>/reportoutput
        [HttpGet("reportoutput/{output}/{gender}/{deviceOption}/{property}/{classification}/{subspecie}/{pelage}/" +
            "{animalStatus}/{lot}/{dateBirthStart}/{dateBirthEnd}/{dateWeaningStart}/{dateWeaningEnd}/{language}"), AllowAnonymous]
        public Microsoft.AspNetCore.Mvc.FileResult ReportOutput(string output, string gender, string deviceOption,
            string property, string classification, string subspecie, string pelage, string animalStatus,
            string lot, string dateBirthStart, string dateBirthEnd,
            string dateWeaningStart, string dateWeaningEnd, string language)
        {
            // Every filter value arrives as route text; Convert.ToInt32, Convert.ToInt64 and
            // long.Parse throw FormatException on non-numeric text, and the gender number is cast
            // straight to GenderEnum.
            var filterAnimalReport = new AnimalFilterReport()
            {
                Gender = (GenderEnum)Convert.ToInt32(gender),
                DeviceOption = Convert.ToInt32(deviceOption),
                Property = new Property() { Id = long.Parse(property) },
                Language = language
            };

            // The id-only objects are always created, so the service receives non-null
            // Classification, SubSpecies, Pelage, AnimalStatus and Lot even when an id is 0.
            filterAnimalReport.Classification = new Classification();
            filterAnimalReport.Classification.Id = Convert.ToInt64(classification);

            filterAnimalReport.SubSpecies = new SubSpecies();
            filterAnimalReport.SubSpecies.Id = Convert.ToInt64(subspecie);

            filterAnimalReport.Pelage = new Pelage();
            filterAnimalReport.Pelage.Id = Convert.ToInt64(pelage);

            filterAnimalReport.AnimalStatus = new AnimalStatus();
            filterAnimalReport.AnimalStatus.Id = Convert.ToInt64(animalStatus);

            filterAnimalReport.Lot = new Lot();
            filterAnimalReport.Lot.Id = Convert.ToInt64(lot);
            
            // The four date segments use the literal text "null" to mean no bound and leave the
            // property unset; any other text goes through Convert.ToDateTime under the current
            // culture.
            if (dateBirthStart != "null")
            {
                filterAnimalReport.DateBirthStart = Convert.ToDateTime(dateBirthStart);
            }

            if (dateBirthEnd != "null")
            {
                filterAnimalReport.DateBirthEnd = Convert.ToDateTime(dateBirthEnd);
            }

            if (dateWeaningStart != "null")
            {
                filterAnimalReport.DateWeaningStart = Convert.ToDateTime(dateWeaningStart);
            }

            if (dateWeaningEnd != "null")
            {
                filterAnimalReport.DateWeaningEnd = Convert.ToDateTime(dateWeaningEnd);
            }

            // The comparison is exact and case-sensitive: only "xlsx" yields a spreadsheet, and
            // any other value, such as "pdf" or "XLSX", falls through to PDF.
            if (output.Equals("xlsx"))
            {
                // The second argument selects the format: 0 here for the spreadsheet, 1 in the
                // other branch for PDF.
                var reportFile = this._animalService.DownloadReport(filterAnimalReport, 0);
                var contentType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";

                // The service supplies the base file name; the extension is appended here to match
                // the content type.
                return File(reportFile.Data, contentType, reportFile.Name + ".xlsx");
            }
            else
            {
                var reportFile = this._animalService.DownloadReport(filterAnimalReport, 1);
                var contentType = "application/pdf";

                return File(reportFile.Data, contentType, reportFile.Name + ".pdf");
            }
        }

    }
}
