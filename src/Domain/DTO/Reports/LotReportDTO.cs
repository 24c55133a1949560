using LorveNo.Domain.Models;
using System;

namespace LorveNo.Domain.DTO.Reports
{
    /// <summary>
    /// Row of the lot report: an animal, when it entered and left the lot, and whether it is in
    /// it now.
    /// </summary>
    public class LotReportDTO : ReportBaseModel
    {
        public string AnimalName { get; set; }
        public DateTime? EntryDate { get; set; }
        public DateTime? DepartureDate { get; set; }
        public bool IsInLot { get; set; }
    }
}
