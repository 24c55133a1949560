namespace LorveNo.Domain.DTO
{
    /// <summary>
    /// Position sent by a tracker: device code, coordinates, timestamp as "ddMMyyyyHHmmssff" and
    /// battery.
    /// </summary>
    public class GeolocationDeviceDTO
    {
        public string Id { get; set; }
        public double Longitude { get; set; }
        public double Latitude { get; set; }
        public string Timestamp { get; set; }
        public string Battery { get; set; }
    }
}
