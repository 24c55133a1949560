/*
 * Pairs an Area with a History record.
 */
namespace LorveNo.Domain.Models
{
    public class HistoryArea : EntryBaseModel
    {
        public long Id { get; set; }
        public Area Area { get; set; }
        public History History { get; set; }
    }
}
