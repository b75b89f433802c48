/*
 * Carries the timeline publish key and the exception that a report updater status change refers
 * to. Both are fixed in the constructor.
 */
using System;

namespace Shared.Storage.Reporting
{
    public class ReportUpdaterStatusChanged
    {
        public string TimelinePublishKey { get; }

        public Exception Exception { get; }

        public ReportUpdaterStatusChanged(string timelinePublishKey, Exception exception)
        {
            TimelinePublishKey = timelinePublishKey;
            Exception = exception;
        }
    }
}
