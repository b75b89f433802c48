using System.Linq;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Intervals;

namespace Shared.Storage.Reporting.ReportQueries.ActiveTime
{
    /// <summary>A user's active time within one hour, as intervals of seconds from the start of the hour.</summary>
    public class ActiveTime
    {
        public int UserId { get; }
        public Hour Hour { get; }
        /// <summary>
        /// These are seconds from the hour's start, so a whole hour is 0 to 3600.
        /// </summary>
        public Interval<int>[] ActiveIntervals { get; }

        /// <summary>
        /// Min and Max throw on an empty ActiveIntervals array, so it must hold at least one
        /// interval.
        /// </summary>
        public int ActiveStartTime => ActiveIntervals.Min(i => i.Start);
        public int ActiveEndTime => ActiveIntervals.Max(i => i.End);

        public ActiveTime(int userId, Hour hour, Interval<int>[] activeIntervals)
        {
            UserId = userId;
            Hour = hour;
            ActiveIntervals = activeIntervals;
        }
    }
}
