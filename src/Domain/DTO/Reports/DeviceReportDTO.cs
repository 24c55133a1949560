using LorveNo.Domain.Models;
using System;

namespace LorveNo.Domain.DTO.Reports
{
    /// <summary>
    /// Row of the device report: device, its animal, last position, battery and time without
    /// data.
    /// </summary>
    public class DeviceReportDTO : ReportBaseModel
    {
        public Device Device { get; set; }
        public string AnimalName { get; set; }
        public Point Coordinate { get; set; }
        public double BatteryPercentage { get; set; }
        public DateTime? LastDataReceived { get; set; }
        public string TimeWithoutData { get; set; }
    }
}
