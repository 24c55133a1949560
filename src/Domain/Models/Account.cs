/*
 * An account entity keyed by Id that links an owning user to collections of users and properties.
 */
using System.Collections.Generic;

namespace LorveNo.Domain.Models
{
    public class Account : BaseModel
    {
        public long Id { get; set; }
        #region Navigation Properties
        public User Owner { get; set; }
        public ICollection<User> User { get; set; }
        public ICollection<Property> Property { get; set; }
        #endregion
    }
}
