/*
 * Builds one user's day from that user's hourly ActiveTime records. Each hour's intervals are
 * shifted to seconds from the start of the shifted day and joined into one ordered list. The day's
 * start, end, active total, away total and count of gaps all follow from that list.
 */
using System;
using System.Linq;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Intervals;

namespace Shared.Storage.Reporting.ReportQueries.ActiveTime
{
    /// <summary>One user's day; all times are seconds from the start of the shifted day.</summary>
    public class DayActivity
    {
        public Date Date { get; }
        public int UserId { get; }
        public int StartTime { get; }
        public int EndTime { get; }
        public int TotalActiveTime { get; }
        public int TotalAwayTime { get; }
        public int AwayCount { get; }
        public Interval<int>[] ActiveIntervals { get; }

        /// <summary>
        /// Private so that only CreateValidOrDefault builds a day, and it passes at least one
        /// interval, so First and Last can't throw.
        /// </summary>
        private DayActivity(Date date, int userId, Interval<int>[] activeIntervals)
        {
            Date = date;
            UserId = userId;
            ActiveIntervals = activeIntervals;
            // The intervals are joined and ordered, so the first one starts the day and the last
            // one ends it.
            StartTime = activeIntervals.First().Start;
            EndTime = activeIntervals.Last().End;
            TotalActiveTime = activeIntervals.Sum(i => i.End - i.Start);
            // Away time is the gaps between intervals. For example, 0–3600 and 5400–7200 give
            // start 0, end 7200, active 5400, away 1800 and away count 1.
            TotalAwayTime = EndTime - StartTime - TotalActiveTime;
            AwayCount = activeIntervals.Length - 1;
        }

        /// <summary>The day of the user's active hours, or null when they hold no active time.</summary>
        public static DayActivity CreateValidOrDefault(IGrouping<Date, ActiveTime> hoursOfDay, int dayStartShift, int userId)
        {
            // The group key is the date; adding the shift gives the moment the user's day begins,
            // e.g. 04:00 for a shift of 4.
            var dayStartTime = hoursOfDay.Key.StartDateTime.AddHours(dayStartShift);
            var activeIntervals = hoursOfDay
                .SelectMany(at =>
                {
                    // The hour's offset from that moment: with a shift of 4, the 05:00 hour starts
                    // 3600 seconds in.
                    var hourStart = Convert.ToInt32((at.Hour.StartDateTime - dayStartTime).TotalSeconds);
                    // Empty or reversed intervals are dropped here, so a day made only of them
                    // yields no intervals and null.
                    return at.ActiveIntervals.Where(i => i.End > i.Start).Select(i => Interval.Create(hourStart + i.Start, hourStart + i.End));
                })
                .JoinIntervals()
                .ToArray();

            return activeIntervals.Length == 0 ? null : new DayActivity(hoursOfDay.Key, userId, activeIntervals);
        }
    }
}
