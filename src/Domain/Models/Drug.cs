/*
 * Account-owned drug record. EventDrug.DescriptionString prints the whole-number Immunization with
 * a months label and Shortage with a days label; DrugClassificationsConcat is a single string held
 * next to the DrugClassifications collection.
 */
using System.Collections.Generic;

namespace LorveNo.Domain.Models
{
    public class Drug : EntryBaseModel
    {
        public long Id { get; set; }
        public bool Active { get; set; }
        public int Shortage { get; set; }

        public Account Account { get; set; }
        public string Name { get; set; }
        public string Dosage { get; set; }
        public int Immunization { get; set; }
        public ICollection<DrugClassification> DrugClassifications { get; set; }
        public string DrugClassificationsConcat { get; set; }
    }
}
