/*
 * An indicator that carries a distance in metres and a point.
 */
namespace LorveNo.Domain.Models
{
    public class AnimalActivityIndicator : BaseIndicator
    {
        public double DistanceInMeters { get; set; }
        public Point Point { get; set; }
    }
}
