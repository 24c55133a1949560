/*
 * Named drug category with an Active flag, listed by Drug in DrugClassifications.
 */
namespace LorveNo.Domain.Models
{
    public class DrugClassification:EntryBaseModel
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public bool Active { get; set;  }
    }
}
