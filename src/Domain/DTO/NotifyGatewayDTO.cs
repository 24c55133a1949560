using LorveNo.Domain.Enums;

namespace LorveNo.Domain.DTO
{
    /// <summary>
    /// Gateway part of a notice: the gateway and its new status.
    /// </summary>
    public class NotifyGatewayDTO
    {
        public string GatewayDescription { get; set; }
        public string GatewayMAC { get; set; }
        public GatewayStatusEnum Status { get; set; }
    }
}
