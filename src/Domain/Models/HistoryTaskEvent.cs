/*
 * History record for a TaskEvent, storing the TaskEventStatusEnum value recorded for it.
 */
using LorveNo.Domain.Enums;

namespace LorveNo.Domain.Models
{
    public class HistoryTaskEvent : History
    {
        public long HistoryTaskEventId { get; set; }
        public TaskEvent TaskEvent { get; set; }
        public TaskEventStatusEnum TaskEventStatus { get; set; }
    }
}
