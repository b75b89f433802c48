using System;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Intervals;

namespace Shared.Storage.Reporting.ReportQueries.ActiveTime
{
    /// <summary>One day of a group: times are from the start of the (shifted) day; start and end are averaged over the users, the rest summed.</summary>
    public class GetActiveTimeDay
    {
        public Date Date { get; }
        public TimeSpan StartTime { get; }
        public TimeSpan EndTime { get; }
        public TimeSpan TotalActiveTime { get; }
        public TimeSpan TotalAwayTime { get; }
        /// <summary>
        /// Summed over the users, like the totals.
        /// </summary>
        public int AwayCount { get; }
        /// <summary>
        /// Each interval is an offset from the start of the shifted day.
        /// </summary>
        public Interval<TimeSpan>[] ActiveIntervals { get; }
        /// <summary>
        /// The users whose days were combined into this one.
        /// </summary>
        public int[] UserIds { get; }

        public GetActiveTimeDay(Date date, TimeSpan startTime, TimeSpan endTime, TimeSpan totalActiveTime, TimeSpan totalAwayTime, int awayCount,
            Interval<TimeSpan>[] activeIntervals, int[] userIds)
        {
            Date = date;
            StartTime = startTime;
            EndTime = endTime;
            TotalActiveTime = totalActiveTime;
            TotalAwayTime = totalAwayTime;
            AwayCount = awayCount;
            ActiveIntervals = activeIntervals;
            UserIds = userIds;
        }
    }
}
