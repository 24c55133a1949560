/*
 * Device alert setting keyed by HistoryId and DeviceId: which AlertDeviceEnum alert it is and
 * whether it is Enabled.
 */
using LorveNo.Domain.Enums;

namespace LorveNo.Domain.Models
{
    public class HistoryDevice
    {
        public long HistoryId { get; set; }
        public long DeviceId { get; set; }
        public AlertDeviceEnum AlertDevice { get; set; }
        public bool Enabled { get; set; }
    }
}
