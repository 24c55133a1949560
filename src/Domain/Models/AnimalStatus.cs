/*
 * A status catalog entry with a description, an active flag and a default marker; the animal
 * report uses its Label as a localization key.
 */
namespace LorveNo.Domain.Models
{
    public class AnimalStatus: EntryBaseModel
    {
        public long Id { get; set; }
        public string Description { get; set; }
        public string Label { get; set; }
        public bool DefaultValue { get; set; }
        public bool Active { get; set; }
    }
}
