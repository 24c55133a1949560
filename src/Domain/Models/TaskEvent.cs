using Microsoft.Extensions.Localization;
using System;
using System.Collections.Generic;
using System.Text;

namespace LorveNo.Domain.Models
{
    /// <summary>
    /// Work task on an event day, with its time slot and assigned users.
    /// </summary>
    public class TaskEvent
    {
        public long Id { get; set; }
        public string Description { get; set; }
        public TimeSpan StartTime { get; set; }
        public TimeSpan EndTime { get; set; }
        public bool Done { get; set; }
        public EventDay EventDay { get; set; }
        public ICollection<User> Users { get; set; }

        /// <summary>
        /// Appends the event's text (Event.DescriptionString: for drug and supplement events, the
        /// product details) to Description, after a blank line. Without an event, or when the
        /// event has no text, Description is left as it is.
        /// </summary>
        public void PrepareEventTaskDescription(IStringLocalizer<ServiceResource> localizer)
        {
            string eventDescription = EventDay?.Event?.DescriptionString(localizer);
            if (string.IsNullOrEmpty(eventDescription))
            {
                return;
            }

            var strMSG = new StringBuilder();
            if (!string.IsNullOrEmpty(Description))
            {
                strMSG.Append(Description);
                strMSG.AppendLine(System.Environment.NewLine);
            }
            strMSG.Append(eventDescription);
            Description = strMSG.ToString();
        }
    }
}
