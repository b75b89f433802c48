/*
 * An immutable query for the active time report: a date range, a grouping, the weekdays and clock
 * hours to count, and tag combinations with an inverse flag. The constructor checks the hours and
 * weekdays through the IHourOfDayQuery and IDayOfWeekQuery assertions. A query with bad values
 * therefore fails when it is built, not when it runs.
 */
using System;
using Oblatix.ManicTime.Shared;
using Shared.Storage.Reporting.CommonQueries;

namespace Shared.Storage.Reporting.ReportQueries.ActiveTime
{
    /// <summary>When the users started and ended their days, and how long they were active, from <see cref="FromDate"/> to <see cref="ToDate"/>.</summary>
    public class GetActiveTimeQuery : IDayOfWeekQuery, IHourOfDayQuery
    {
        public GroupByUnit GroupBy { get; }
        public CommonReportQuery ReportQuery { get; }
        public Date FromDate { get; }
        public Date ToDate { get; }
        public DayOfWeek[] DaysOfWeek { get; }
        public int[] HoursOfDay { get; }
        public string[] ActiveTagCombinations { get; }
        public bool InverseActiveTagCombinations { get; }

        public GetActiveTimeQuery(GroupByUnit groupBy, CommonReportQuery reportQuery, Date fromDate, Date toDate, DayOfWeek[] daysOfWeek, int[] hoursOfDay,
            string[] activeTagCombinations, bool inverseActiveTagCombinations)
        {
            GroupBy = groupBy;
            ReportQuery = reportQuery;
            FromDate = fromDate;
            ToDate = toDate;
            DaysOfWeek = daysOfWeek;
            HoursOfDay = hoursOfDay;
            ActiveTagCombinations = activeTagCombinations;
            InverseActiveTagCombinations = inverseActiveTagCombinations;
            // These checks run last because they read HoursOfDay and DaysOfWeek from this object;
            // what they accept is decided by the assertions.
            this.AssertHourOfDay();
            this.AssertDaysOfWeek();
        }
    }
}
