using LorveNo.Domain.Enums;

namespace LorveNo.Domain.Models
{
    /// <summary>
    /// Indicator of weighings per month by gender.
    /// </summary>
    public class WeighingIndicator : BaseIndicator
    {
        public GenderEnum Gender { get; set; }
        public double Weight { get; set; }
    }
}
