/*
 * Classification entry with a name, label and gender, belonging to a ClassificationType and linked
 * to many Species; EntryBaseModel adds Locked, Count and AccountId.
 */
using LorveNo.Domain.Enums;
using System.Collections.Generic;

namespace LorveNo.Domain.Models
{
    public class Classification : EntryBaseModel
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Label { get; set; }
        public GenderEnum Gender { get; set; }
        public ClassificationType ClassificationType { get; set; }
        public ICollection<Species> Species { get; set; }

    }
}
