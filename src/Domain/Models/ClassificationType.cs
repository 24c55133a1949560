/*
 * Account-owned grouping with an Active flag that holds its Classification entries; Species and
 * Classification both point back to it.
 */
using System.Collections.Generic;

namespace LorveNo.Domain.Models
{
    public class ClassificationType : EntryBaseModel
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public bool Active { get; set; }
        public Account Account { get; set; }
        public ICollection<Classification> Classification { get; set; }
    }
}
