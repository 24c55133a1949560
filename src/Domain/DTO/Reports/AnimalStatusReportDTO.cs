using LorveNo.Domain.Models;
using System;

namespace LorveNo.Domain.DTO.Reports
{
    /// <summary>
    /// Row of the animal status report: a status and when it was set.
    /// </summary>
    public class AnimalStatusReportDTO : ReportBaseModel
    {
        public string Status { get; set; }
        public DateTime? StatusDate { get; set; }
    }
}
