/*
 * Each row is one hour and one activity, with optional common id and seconds.
 */
using System;

namespace Shared.Storage.Reporting.ActivityReport
{
    /// <summary>One hour that an activity touches.</summary>
    public class ActivityTimeTableEntry
    {
        public DateTime Hour { get; set; }
        public int ActivityId { get; set; }
        /// <summary>
        /// Derived from Hour, Sunday as 0 through Saturday as 6, so it always matches the hour.
        /// </summary>
        public int DayOfWeek => (int)Hour.DayOfWeek;
        public int? CommonId { get; set; }
        public int? TotalSeconds { get; set; }
    }
}
