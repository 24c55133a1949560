/*
 * Gateway detail of a notification, linked by NotifyId and GatewayId, with a GatewayStatusEnum
 * status.
 */
using LorveNo.Domain.Enums;

namespace LorveNo.Domain.Models
{
    public class NotifyGateway
    {
        public long Id { get; set; }
        public long NotifyId { get; set; }
        public long GatewayId { get; set; }
        public GatewayStatusEnum Status { get; set; }
    }
}
