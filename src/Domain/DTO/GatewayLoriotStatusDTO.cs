using System;

namespace LorveNo.Domain.DTO
{
    /// <summary>
    /// Gateway status alert posted by the network server.
    /// </summary>
    public class GatewayLoriotStatusDTO
    {
        public string AlertType { get; set; }
        public DateTime Date { get; set; }
        public GatewayData Gateway { get; set; }

        /// <summary>
        /// The gateway the alert is about.
        /// </summary>
        public class GatewayData
        {
            public string MAC { get; set; }
        }
    }
}
