/*
 * Abstract base that adds Locked, Count and AccountId to every entry model deriving from it.
 */
namespace LorveNo.Domain.Models
{
    public abstract class EntryBaseModel : BaseModel
    {
        public bool Locked { get; set; }
        public long Count { get; set; }
        public long AccountId { get; set; }
    }
}
