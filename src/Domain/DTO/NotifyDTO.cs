/*
 * Notice record pairing the alert kind, date, animal and message with nested device and gateway
 * parts that hold the details of the alerting source.
 */
using LorveNo.Domain.Enums;
using System;

namespace LorveNo.Domain.DTO
{
    /// <summary>
    /// Notice about a device or a gateway.
    /// </summary>
    public class NotifyDTO
    {
        public long Id { get; set; }
        public AlertEnum Type { get; set; }
        public DateTime Date { get; set; }
        public long AnimalId { get; set; }
        public string AnimalName { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// The device and gateway details sit in separate nested objects rather than on the notice
        /// itself.
        /// </summary>
        public NotifyDeviceDTO NotifyDevice { get; set; }
        public NotifyGatewayDTO NotifyGateway { get; set; }
    }
}
