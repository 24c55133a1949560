/*
 * An indicator that carries a classification, its average weight and a type string.
 */
namespace LorveNo.Domain.Models
{
    public class AnimalIndicator: BaseIndicator
    {
        public Classification Classification { get; set; }
        public double WeightAvg { get; set; }
        public string Type { get; set; }
    }
}
