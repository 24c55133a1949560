/*
 * Species within a ClassificationType, with an Active flag and its SubSpecies listed in SubSpecie.
 */
using System.Collections.Generic;

namespace LorveNo.Domain.Models
{
    public class Species:EntryBaseModel
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public bool Active { get; set; }
        public ClassificationType ClassificationType { get; set; }
        public ICollection<SubSpecies> SubSpecie { get; set; }
    }
}
