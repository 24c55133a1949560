using LorveNo.Domain.Enums;
using LorveNo.Domain.Models;

namespace LorveNo.Domain.DTO
{
    /// <summary>
    /// Device part of a notice: alert kind, device, position, battery and area.
    /// </summary>
    public class NotifyDeviceDTO
    {
        public long Id { get; set; }
        public AlertDeviceEnum Type { get; set; }
        public string Code { get; set; }
        public long GeolocationId { get; set; }
        public double BatteryPercentage { get; set; }
        public long AreaId { get; set; }
        public Point Coordinate { get; set; }
    }
}
