/*
 * Holds the filters for a device report: a period option, optional dates and the language. It also
 * has three highlight flags, each paired with a threshold for inactive days, battery voltage or
 * humidity.
 */
using System;

namespace LorveNo.Domain.DTO.Reports.Filter
{
    public class DeviceFilterReport
    {
        public int PeriodOption { get; set; }
        public string Language { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public bool HighlightInactiveDevices { get; set; }
        public bool HighlightBatteryVoltage { get; set; }
        public bool HighlightHumidityValue { get; set; }
        public int InactiveDays { get; set; }
        public double BatteryVoltage { get; set; }
        public int HumidityValue { get; set; }
    }
}
