/*
 * Weighing of one animal, referenced only by ids (AnimalId and HistoryAnimalId), with the weight
 * and DateWeighing.
 */
using System;

namespace LorveNo.Domain.Models
{
    public class HistoryAnimalWeight
    {
        public long Id { get; set; }
        public long AnimalId { get; set; }
        public long HistoryAnimalId { get; set; }
        public double Weight { get; set; }
        public DateTime DateWeighing { get; set; }
    }
}
