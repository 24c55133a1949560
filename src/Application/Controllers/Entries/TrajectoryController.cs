/*
 * Serves trajectory data to signed-in users: a paged table listing, plain lookups, a form-driven
 * advanced search and two file downloads. Listing and search read their criteria from the posted
 * form, not a JSON body. DataTableParser builds the listing model, while AdvancedSearch fills a
 * TrajectorySearchDTO by hand. The report and backup downloads skip authorization and take every
 * input from the route.
 */
using System;
using System.Collections.Generic;
using LorveNo.Domain.DTO;
using LorveNo.Domain.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using LorveNo.Parsers;
using LorveNo.Domain.Models;
using Microsoft.AspNetCore.Http;

namespace LorveNo.Application.Controllers.Entries
{
    [Authorize]
    [Route("api/[controller]")]
    public class TrajectoryController : BaseController
    {
        private readonly ITrajectoryService _trajectoryService;

        public TrajectoryController(ITrajectoryService trajectoryService)
        {
            _trajectoryService = trajectoryService;
        }

        [HttpPost("list")]
        public DataTableResponseDTO List()
        {
            // DataTableParser turns the posted form fields into the listing model, and the service
            // combines that model with the property id and username.
            var model = DataTableParser.FormPost(Request.Form);
            return _trajectoryService.ListDataTable(model, GetPropertyId(), GetUser().Username);
        }
        [HttpGet("all")]
        public ICollection<Trajectory> GetAll()
        {

            return _trajectoryService.GetAll(GetPropertyId());
        }
        [HttpGet("datesFromDevice/{deviceId}")]
        public ICollection<Trajectory> GetAllDatesFromDevice(long deviceId)
        {
            return _trajectoryService.GetAllTrajectoryDatesFromDevice(deviceId);
        }
        [HttpPost("search")]
        public ICollection<Trajectory> AdvancedSearch()
        {
            // deviceCode and period are always read. A missing or non-numeric period yields a
            // string that Convert.ToInt64 cannot parse, so it throws.
            var model = new TrajectorySearchDTO
            {
                deviceCode = Request.Form["deviceCode"].ToString(),
                period = Convert.ToInt64(Request.Form["period"].ToString())
            };
            // Period 1 reads dateStart and dateEnd, and period 3 reads those plus timeStart and
            // timeEnd. Period 2 reads dateStartWithTime and dateEndWithTime into the same
            // dateStart and dateEnd. Any other period leaves all dates unset.
            if (model.period == 1 || model.period == 3)
            {
                model.dateStart = Convert.ToDateTime(Request.Form["dateStart"].ToString()); ;
                model.dateEnd = Convert.ToDateTime(Request.Form["dateEnd"].ToString());
                if (model.period == 3)
                {
                    model.timeStart = Convert.ToDateTime(Request.Form["timeStart"].ToString());
                    model.timeEnd = Convert.ToDateTime(Request.Form["timeEnd"].ToString());
                }
            }
            else if (model.period == 2)
            {
                model.dateStart = Convert.ToDateTime(Request.Form["dateStartWithTime"].ToString());
                model.dateEnd = Convert.ToDateTime(Request.Form["dateEndWithTime"].ToString());
            }

            return _trajectoryService.AdvancedSearchByTrajectories(model);
        }

        /// <summary>
        /// Recupera Relatório de Geometria
        /// </summary>
        /// <param name="trajectoryId">Trajetória</param>
        /// <param name="language">Idioma</param>
        /// <param name="output">Extensão</param>
        /// <returns></returns>
        [HttpGet("rawdata/{trajectoryId}/{language}/{output}")]
        [AllowAnonymous]
        public FileResult GetRawData(long trajectoryId, string language, string output)
        {
            ReportFile reportFile;
            string fileType;
            // Only the exact lowercase "xlsx" gets the spreadsheet report, with format argument 0.
            // Every other output value, such as "pdf" or "XLSX", falls to the PDF branch with
            // argument 1.
            if (output.Equals("xlsx"))
            {
                reportFile = _trajectoryService.DownloadReport(trajectoryId, 0, language);
                fileType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
                return File(reportFile.Data, fileType, reportFile.Name + ".xlsx");
            }
            else
            {
                reportFile = _trajectoryService.DownloadReport(trajectoryId, 1, language);
                fileType = "application/pdf";
                return File(reportFile.Data, fileType, reportFile.Name + ".pdf");
            }
        }

        /// <summary>
        /// Executa o Download do Backup das Trajetórias
        /// </summary>
        /// <param name="propertyId">Propriedade</param>
        /// <param name="language">Idioma</param>
        /// <returns></returns>
        [HttpGet("backupAllTrajectories/{propertyId}/{language}")]
        [AllowAnonymous]
        public FileResult BackupAllTrajectories(long propertyId, string language)
        {
            ReportFile reportFile;
            string fileType;
            // The backup is always returned as a PDF, named from the report file with ".pdf"
            // appended.
            reportFile = _trajectoryService.BackupAllTrajectories(propertyId, language);
            fileType = "application/pdf";
            return File(reportFile.Data, fileType, reportFile.Name + ".pdf");
        }
    }
}
