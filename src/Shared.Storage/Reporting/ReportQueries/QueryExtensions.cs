/*
 * Tests and checks on the day-of-week and hour-of-day filters of queries. They tell whether a
 * filter covers everything and assert that it holds only valid values. They also decide whether a
 * given hour passes a filter, shifting the day start where asked.
 */
using System;
using System.Linq;
using Oblatix.ManicTime.Shared;

namespace Shared.Storage.Reporting.ReportQueries
{
    public static class QueryExtensions
    {
        public static bool IsAllDaysOfWeek(this DayOfWeek[] daysOfWeek)
        {
            // True only when each of the seven days appears; order and duplicates do not matter.
            return Enum.GetValues<DayOfWeek>().All(daysOfWeek.Contains);
        }

        public static bool IsAllHoursOfDay(this int[] hoursOfDay)
        {
            // True only when every hour from 0 to 23 appears; values outside that range are
            // ignored here and are rejected by AssertHourOfDay instead.
            return Enumerable.Range(0, 24).All(hoursOfDay.Contains);
        }

        public static bool IsAllDaysOfWeek(this IDayOfWeekQuery query)
        {
            return query.DaysOfWeek.IsAllDaysOfWeek();
        }

        public static void AssertDaysOfWeek(this IDayOfWeekQuery query)
        {
            // Enum.IsDefined rejects numbers cast to DayOfWeek outside 0 to 6; an empty array
            // passes.
            if (query.DaysOfWeek == null || query.DaysOfWeek.Any(d => !Enum.IsDefined(d)))
            {
                throw new ArgumentException("Invalid days of week.", nameof(query));
            }
        }

        public static void AssertHourOfDay(this IHourOfDayQuery query)
        {
            // An empty array passes, and duplicates are allowed.
            if (query.HoursOfDay == null || query.HoursOfDay.Any(h => h < 0 || h > 23))
            {
                throw new ArgumentException("Invalid hours of day.", nameof(query));
            }
        }

        public static bool IsWithinHourOfDay(this IHourOfDayQuery query, Hour hour)
        {
            // Uses the clock hour of the hour's start, with no day-start shift.
            return query.HoursOfDay.Contains(hour.StartDateTime.Hour);
        }

        /// <summary>Whether the day that the hour belongs to, the day starting <paramref name="dayStartShift"/> hours after midnight, is one of the query's days.</summary>
        public static bool IsWithinDayOfWeek(this IDayOfWeekQuery query, Hour hour, int dayStartShift)
        {
            // Example: with a shift of 4, an hour starting at 02:00 on a Tuesday moves back to
            // 22:00 on Monday and counts as Monday.
            return query.DaysOfWeek.Contains(hour.StartDateTime.AddHours(-dayStartShift).DayOfWeek);
        }
    }
}
