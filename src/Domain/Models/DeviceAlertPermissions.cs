/*
 * One boolean switch per alert kind, keyed by DeviceId; every switch is false on a newly
 * constructed object.
 */
namespace LorveNo.Domain.Models
{
    public class DeviceAlertPermissions
    {
        public long DeviceId { get; set; }
        public bool BatteryAlert { get; set; }
        public bool AnimalOutAreaAlert { get; set; }
        public bool AnimalOutPropertyAlert { get; set; }
        public bool AnomalyOnDeviceAlert { get; set; }
        public bool DeviceResetAlert { get; set; }
        public bool FallenDeviceAlert { get; set; }
    }
}
