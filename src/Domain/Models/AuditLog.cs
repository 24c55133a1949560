/*
 * Audit entry recording that a user took an action on a target, given by a type name and an
 * optional id, optionally scoped to a property by PropertyId.
 */
using System;

namespace LorveNo.Domain.Models
{
    public class AuditLog
    {
        /// <summary>
        /// Parameterless constructor sets User to a new User, so User is non-null after
        /// construction.
        /// </summary>
        public AuditLog()
        {
            User = new User();
        }

        /// <summary>
        /// Stamps CreatedOn with local DateTime.Now, not UTC; Id is left at its default 0.
        /// </summary>
        public AuditLog(User User, long? PropertyId, string TargetType, long? TargetId, string Action)
        {
            CreatedOn = DateTime.Now;
            this.User = User;
            this.PropertyId = PropertyId;
            this.TargetType = TargetType;
            this.TargetId = TargetId;
            this.Action = Action;
        }

        public long Id { get; set; }
        public DateTime CreatedOn { get; set; }
        public long? PropertyId { get; set; }
        public User User { get; set; }
        public string TargetType { get; set; }
        public long? TargetId { get; set; }
        public string Action { get; set; }
    }
}
