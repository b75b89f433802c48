/*
 * Holds read-only filters for the top groups report: an optional date range, days of week, hours
 * of day and an optional result limit, plus the shared report settings.
 */
using System;
using Oblatix.ManicTime.Shared;
using Shared.Storage.Reporting.CommonQueries;

namespace Shared.Storage.Reporting.ReportQueries.TopGroups
{
    public class GetTopGroupsQuery : IDayOfWeekQuery, IHourOfDayQuery
    {
        public Date? FromDate { get; }
        public Date? ToDate { get; }
        public DayOfWeek[] DaysOfWeek { get; }
        public int[] HoursOfDay { get; }
        public int? MaxResultCount { get; }

        public CommonReportQuery ReportQuery { get; }

        public GetTopGroupsQuery(Date? fromDate, Date? toDate, DayOfWeek[] daysOfWeek, int[] hoursOfDay, int? maxResultCount, CommonReportQuery reportQuery)
        {
            FromDate = fromDate;
            ToDate = toDate;
            DaysOfWeek = daysOfWeek;
            HoursOfDay = hoursOfDay;
            MaxResultCount = maxResultCount;
            ReportQuery = reportQuery;
            // Validation runs after assignment because both assert calls take only this instance
            // and so check the values just stored.
            this.AssertHourOfDay();
            this.AssertDaysOfWeek();
        }
    }
}
