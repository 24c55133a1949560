/*
 * Abstract base for indicator records with a timestamp, separate Month and Year values, and a
 * count in Qtd.
 */
using System;

namespace LorveNo.Domain.Models
{
    public abstract class BaseIndicator
    {
        public DateTime DateTime { get; set; }
        public int Month { get; set; }
        public int Year { get; set; }
        public int Qtd { get; set; }
    }
}
