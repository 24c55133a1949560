/*
 * Pairs a Drug with a History record.
 */
namespace LorveNo.Domain.Models
{
    public class HistoryDrug : EntryBaseModel
    {
        public long Id { get; set; }
        public Drug Drug { get; set; }
        public History History { get; set; }
    }
}
