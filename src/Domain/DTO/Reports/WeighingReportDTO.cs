using LorveNo.Domain.Models;
using System;

namespace LorveNo.Domain.DTO.Reports
{
    /// <summary>
    /// Row of the weighing report: a weight and its date.
    /// </summary>
    public class WeighingReportDTO : ReportBaseModel
    {
        public double Weight { get; set; }
        public DateTime? WeighingDate { get; set; }
    }
}
