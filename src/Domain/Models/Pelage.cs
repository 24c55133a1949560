/*
 * Named pelage entry, listed by SubSpecies in its Pelages collection.
 */
namespace LorveNo.Domain.Models
{
    public class Pelage : EntryBaseModel
    {
        public long Id { get; set; }
        public string Name { get; set; }
    }
}
