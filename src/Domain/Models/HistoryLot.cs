/*
 * History record whose subject is a Lot; it also holds a separate History reference.
 */
namespace LorveNo.Domain.Models
{
    public class HistoryLot : History
    {
        public long HistoryLotId { get; set; }
        public Lot Lot { get; set; }
        public History History { get; set; }
    }
}
