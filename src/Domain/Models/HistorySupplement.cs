/*
 * Pairs a Supplement with a History record, in the same shape as HistoryDrug.
 */
namespace LorveNo.Domain.Models
{
    public class HistorySupplement : EntryBaseModel
    {
        public long Id { get; set; }
        public Supplement Supplement { get; set; }
        public History History { get; set; }
    }
}
