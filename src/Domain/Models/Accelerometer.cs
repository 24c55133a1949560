/*
 * Holds three optional accelerometer axis readings, each null when absent.
 */
namespace LorveNo.Domain.Models
{
    public class Accelerometer
    {
        
        public double? AxisX { get; set; }
        public double? AxisY { get; set; }
        public double? AxisZ { get; set; }
    }
}
