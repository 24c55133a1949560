/*
 * Weighing of one lot, referenced by LotId and HistoryLotId, with the weight and DateWeighing.
 */
using System;

namespace LorveNo.Domain.Models
{
    public class HistoryLotWeight
    {
        public long Id { get; set; }
        public long LotId { get; set; }
        public long HistoryLotId { get; set; }
        public double Weight { get; set; }
        public DateTime DateWeighing { get; set; }
    }
}
