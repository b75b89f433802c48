/*
 * One result row of a time query: seconds totalled for a common group, along with the publish key,
 * hour of day or date from the QueryTimeColumn the query grouped by.
 */
using System;

namespace Shared.Storage.Reporting.ReportQueries
{
    public class QueryTimeRow
    {
        public int CommonId { get; }
        public int TotalSeconds { get; }
        public string TimelinePublishKey { get; }
        public int? HourOfDay { get; }
        public DateTime? Date { get; }

        public QueryTimeRow(int commonId, int totalSeconds, string timelinePublishKey, int? hourOfDay, DateTime? date)
        {
            CommonId = commonId;
            TotalSeconds = totalSeconds;
            TimelinePublishKey = timelinePublishKey;
            HourOfDay = hourOfDay;
            Date = date;
        }
    }
}
