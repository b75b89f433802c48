using System.Collections.Generic;

namespace Shared.Storage.Reporting.ActivityReport.Sql
{
    public static class ActivityReportTimeTableRules
    {
        /// <summary>Group times by hour, with the day of week, for the hour and day queries and the edges of a range.</summary>
        public static readonly ActivityReportTimeTableRule ByDay = new ActivityReportTimeTableRule("Hour", true);

        /// <summary>Group times by year, for the whole years of a range.</summary>
        public static readonly ActivityReportTimeTableRule ByYear = new ActivityReportTimeTableRule("Year", false);

        public static IEnumerable<ActivityReportTimeTableRule> All { get; } = new[] { ByDay, ByYear };
    }
}
