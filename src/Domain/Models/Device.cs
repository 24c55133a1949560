/*
 * Device tied to a Property and a DeviceModel, with alert switches in DeviceAlertPermissions; both
 * dates are nullable, while AnimalId is a non-nullable long defaulting to 0.
 */
using System;

namespace LorveNo.Domain.Models
{
    public class Device : EntryBaseModel
    {
        public long Id { get; set; }
        public string Code { get; set; }
        public Property Property { get; set; }
        public DateTime? CreatedDate { get; set; }
        public DateTime? UpdateDate { get; set; }
        public DeviceModel DeviceModel { get; set; }
        public DeviceAlertPermissions DeviceAlertPermissions { get; set; }
        public long AnimalId { get; set; }
    }
}
