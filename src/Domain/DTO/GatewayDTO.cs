using LorveNo.Domain.Models;

namespace LorveNo.Domain.DTO
{
    /// <summary>
    /// Gateway found by MAC address, with its property, area and the property's UTC offset.
    /// </summary>
    public class GatewayDTO
    {
        public long Id { get; set; }
        public long PropertyId { get; set; }
        public string PropertyName { get; set; }
        public string AreaName { get; set; }
        public string Description { get; set; }
        public bool StatusAlert { get; set; }
        public int OffsetUTC { get; set; }
        public Point Coordinate { get; set; }
    }
}
