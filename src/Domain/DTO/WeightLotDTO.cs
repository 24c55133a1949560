using LorveNo.Domain.Models;
using System;

namespace LorveNo.Domain.DTO
{
    /// <summary>
    /// Weighing of a lot.
    /// </summary>
    public class WeightLotDTO
    {
        public double Weight { get; set; }
        public DateTime DateWeighing { get; set; }
        public Lot Lot { get; set; }
    }
}
