using LorveNo.Domain.Models;
using System;

namespace LorveNo.Domain.DTO
{
    /// <summary>
    /// Weighing of one animal.
    /// </summary>
    public class WeightDTO
    {
        public double Weight { get; set; }
        public DateTime DateWeighing { get; set; }
        public Animal Animal { get; set; }
    }
}
