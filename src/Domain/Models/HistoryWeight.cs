/*
 * Weighing linked to a History record, storing Weight and Arroba as two separate doubles.
 */
using System;

namespace LorveNo.Domain.Models
{
    public class HistoryWeight
    {
        public long Id { get; set; }
        public double Weight { get; set; }
        public double Arroba { get; set; }
        public DateTime DateWeighing { get; set; }
        public History History { get; set; }
    }
}
