/*
 * Base history record giving who (User), when (CreatedDateTime), how it was entered (InputType)
 * and which kind (HistoryType); subclasses add the subject.
 */
using LorveNo.Domain.Enums;
using System;

namespace LorveNo.Domain.Models
{
    public class History : BaseModel
    {
        public long HistoryId { get; set; }
        public User User { get; set; }
        public DateTime CreatedDateTime { get; set; }
        public InputTypeEnum InputType { get; set; }
        public HistoryTypeEnum HistoryType { get; set; }
    }
}
