/*
 * Environment reading with a double Temperature and whole-number Pressure and Humidity.
 */
namespace LorveNo.Domain.Models
{
    public class Environment
    {
        public long Id { get; set; }
        public double Temperature { get; set; }
        public long Pressure { get; set; }
        public long Humidity { get; set; }
    }
}
