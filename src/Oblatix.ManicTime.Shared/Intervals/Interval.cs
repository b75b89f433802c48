/*
 * Holds a generic start and end pair and joins a set of such intervals into disjoint ones. Joining
 * sorts by start and extends a running interval while the next one begins at or before its end.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Oblatix.ManicTime.Shared.Intervals
{
    public class Interval<T>
    {
        public T Start { get; }
        public T End { get; }

        public Interval(T start, T end)
        {
            Start = start;
            End = end;
        }
    }

    public static class Interval
    {
        public static Interval<T> Create<T>(T start, T end)
        {
            return new Interval<T>(start, end);
        }

        /// <summary>The intervals in order of their start, those that overlap or touch joined into one.</summary>
        public static IEnumerable<Interval<T>> JoinIntervals<T>(this IEnumerable<Interval<T>> intervals) where T : IComparable<T>
        {
            Interval<T> current = null;
            foreach (var interval in intervals.OrderBy(i => i.Start))
            {
                if (current == null)
                {
                    current = interval;
                }
                else if (interval.Start.CompareTo(current.End) <= 0)
                {
                    // An overlap or a touch (start equal to the current end) extends the run. The
                    // end takes the larger of the two, so a contained interval does not shrink it:
                    // [1,5], [2,3] and [5,7] become [1,7].
                    current = Create(current.Start, interval.End.CompareTo(current.End) > 0 ? interval.End : current.End);
                }
                else
                {
                    yield return current;
                    current = interval;
                }
            }
            // Flushes the last run; an empty input yields nothing.
            if (current != null)
            {
                yield return current;
            }
        }
    }
}
