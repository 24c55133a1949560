/*
 * Per-point data attached to a Geolocation: a cluster id, a visited flag, a time index and a
 * speed.
 */
namespace LorveNo.Domain.Models
{
    public class CBSmot
    {
        public int ClusterId { get; set; }
        public bool Visited { get; set; }
        public int TimeIndex { get; set; }
        public double Speed { get; set; }
    }
}
