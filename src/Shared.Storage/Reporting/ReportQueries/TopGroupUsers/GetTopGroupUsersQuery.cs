/*
 * An immutable query for the teams, users or devices that spent the most time on the groups with
 * the given keys. It is capped at MaxResultCount and can be narrowed to weekdays and clock hours.
 * Unlike GetActiveTimeQuery, both dates may be null here.
 */
using System;
using Oblatix.ManicTime.Shared;
using Shared.Storage.Reporting.CommonQueries;

namespace Shared.Storage.Reporting.ReportQueries.TopGroupUsers
{
    /// <summary>The teams, users or devices that spent the most time on the groups with the given keys (all groups when null).</summary>
    public class GetTopGroupUsersQuery : IDayOfWeekQuery, IHourOfDayQuery
    {
        public CommonReportQuery ReportQuery { get; }
        public string[] GroupKeys { get; }
        public GroupByUnit GroupBy { get; }
        public int MaxResultCount { get; }
        public Date? FromDate { get; }
        public Date? ToDate { get; }
        public DayOfWeek[] DaysOfWeek { get; }
        public int[] HoursOfDay { get; }

        public GetTopGroupUsersQuery(CommonReportQuery reportQuery, string[] groupKeys, GroupByUnit groupBy, int maxResultCount, Date? fromDate, Date? toDate, DayOfWeek[] daysOfWeek, int[] hoursOfDay)
        {
            ReportQuery = reportQuery;
            GroupKeys = groupKeys;
            GroupBy = groupBy;
            MaxResultCount = maxResultCount;
            FromDate = fromDate;
            ToDate = toDate;
            DaysOfWeek = daysOfWeek;
            HoursOfDay = hoursOfDay;
            // These run after every assignment because the assertions read HoursOfDay and
            // DaysOfWeek; invalid values make construction fail.
            this.AssertHourOfDay();
            this.AssertDaysOfWeek();
        }
    }
}
