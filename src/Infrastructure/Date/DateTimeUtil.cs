using System;

namespace LorveNo.Infrastructure.Date
{
    /// <summary>
    /// Date helpers for the reports, histories and alerts.
    /// </summary>
    public static class DateTimeUtil
    {
        /// <summary>
        /// Returns the wall-clock time at a site whose offset from UTC is offsetHours (-3 for
        /// Brasília). A Local or Unspecified date is first taken as this machine's local time and
        /// turned into UTC; a Utc date is used as it is. The result has Kind Unspecified.
        /// </summary>
        public static DateTime ConvertToTimezone(DateTime date, short offsetHours)
        {
            return DateTime.SpecifyKind(date.ToUniversalTime().AddHours(offsetHours), DateTimeKind.Unspecified);
        }

        /// <summary>
        /// Formats with the current culture.
        /// </summary>
        public static string FormatToString(DateTime date, string format)
        {
            return date.ToString(format);
        }
    }
}
