/*
 * Language entry pairing a Key with a Description.
 */
namespace LorveNo.Domain.Models
{
    public class Language : EntryBaseModel
    {
        public long Id { get; set; }
        public string Key { get; set; }
        public string Description { get; set; }
    }
}
