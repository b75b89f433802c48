/*
 * Exception that wraps an inner error together with the TimelineReportUpdater it concerns. The
 * updater reference remains settable after construction.
 */
using System;

namespace Shared.Storage.Reporting
{
    public class TimelineReportException : Exception
    {
        public TimelineReportUpdater ReportUpdater { get; set; }

        public TimelineReportException(TimelineReportUpdater reportUpdater, string message, Exception innerException) : base(message, innerException)
        {
            ReportUpdater = reportUpdater;
        }
    }
}
