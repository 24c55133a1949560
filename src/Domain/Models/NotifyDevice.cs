/*
 * Device detail of a Notify: the alert type plus the Device, position fix and Area involved.
 */
using LorveNo.Domain.Enums;
using System;

namespace LorveNo.Domain.Models
{
    public class NotifyDevice
    {
        public long Id { get; set; }
        public AlertDeviceEnum Type { get; set; }
        public Notify Notify { get; set; }
        public Device Device { get; set; }
        public Geolocation Geolocation { get; set; }
        public Area Area { get; set; }
    }
}
