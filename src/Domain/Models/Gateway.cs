/*
 * Gateway on a property, linked by PropertyId, with its EUI, MAC address, altitude and position;
 * Coordinate is a Point, and CoordinatesLine holds a string form next to it.
 */
namespace LorveNo.Domain.Models
{
    public class Gateway : EntryBaseModel
    {
        public long Id { get; set; }
        public long PropertyId { get; set; }
        public string Description { get; set; }
        public string GatewayEUI { get; set; }
        public int Altitude { get; set; }
        public Point Coordinate { get; set; }
        public string CoordinatesLine { get; set; }
        public string MacAddress { get; set; }
        public bool StatusAlert { get; set; }
    }
}
