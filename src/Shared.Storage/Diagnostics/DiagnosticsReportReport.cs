/*
 * A snapshot of a report's identifying fields for a diagnostics report. The subscription position
 * and timestamp are kept as formatted text. Create returns null for a null report.
 */
using System;
using Shared.Storage.Reporting;

namespace Shared.Storage.Diagnostics
{
    public class DiagnosticsReportReport
    {
        private DiagnosticsReportReport(Report report)
        {
            ReportName = report.ReportName;
            TimelinePublishKey = report.TimelinePublishKey;
            TimelineKey = report.TimelineKey;
            SubscriptionKey = report.SubscriptionKey;
            SubscriptionPosition = report.SubscriptionPosition?.Format();
            MinTime = report.MinTime;
            Timestamp = report.Timestamp?.Format();
        }

        public static DiagnosticsReportReport Create(Report report)
        {
            // The target-typed new calls the private constructor, which only Create can reach.
            return report == null ? null : new(report);
        }

        public string ReportName { get; }
        public string TimelinePublishKey { get; }
        public string TimelineKey { get; }
        public string SubscriptionKey { get; }
        public string SubscriptionPosition { get; }
        public DateTime? MinTime { get; }
        public string Timestamp { get; }
    }
}
