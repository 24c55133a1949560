/*
 * Device model lookup with a name and a GPSAccuracy value stored as a double.
 */
namespace LorveNo.Domain.Models
{
    public class DeviceModel
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public double GPSAccuracy { get; set; }
    }
}
