/*
 * Computes active time by subtracting away intervals from the joined active and tag intervals in a
 * single forward sweep.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Shared.Intervals;

namespace Shared.Storage.Reporting.ReportQueries.ActiveTime
{
    public static class ActiveTimeCalc
    {
        /// <summary>The active time: the computer's active intervals and the active tags' intervals, less the away tags' intervals; joined and in order.</summary>
        public static Interval<DateTime>[] Calculate(Interval<DateTime>[] activeIntervals, Interval<DateTime>[] tagIntervals, Interval<DateTime>[] awayIntervals)
        {
            // Empty or reversed away intervals are dropped and the rest joined, because the sweep
            // below needs them disjoint and in order.
            var away = awayIntervals.Where(i => i.End > i.Start).JoinIntervals().ToArray();
            var result = new List<Interval<DateTime>>();
            // Index of the first away interval that can still overlap. It only moves forward
            // because the joined intervals come in order, so the work stays linear.
            var first = 0;
            foreach (var interval in activeIntervals.Concat(tagIntervals).JoinIntervals())
            {
                var start = interval.Start;
                // Away intervals that end at or before this start can't cut this interval or any
                // later one.
                while (first < away.Length && away[first].End <= start)
                {
                    first++;
                }

                // Each away interval that starts before the end cuts a piece. For example, active
                // 09:00–12:00 with away 10:00–10:30 adds 09:00–10:00 and moves start to 10:30.
                for (var i = first; i < away.Length && away[i].Start < interval.End; i++)
                {
                    if (away[i].Start > start)
                    {
                        result.Add(Interval.Create(start, away[i].Start));
                    }
                    start = away[i].End;
                }

                // This adds the rest after the last cut, 10:30–12:00 in the example, and adds
                // nothing when an away interval runs past the end.
                if (interval.End > start)
                {
                    result.Add(Interval.Create(start, interval.End));
                }
            }

            return result.ToArray();
        }
    }
}
