/*
 * An immutable record of where one timeline's report stands: the report and timeline it belongs
 * to, the subscription feeding it, how far that subscription has read, the earliest time kept, and
 * the stored timestamp.
 */
using System;

namespace Shared.Storage.Reporting
{
    /// <summary>The stored state of one timeline's report; a null <see cref="Timestamp"/> means it is not stored yet.</summary>
    public class Report
    {
        public string ReportName { get; }
        public string TimelinePublishKey { get; }
        public string TimelineKey { get; }
        public string SubscriptionKey { get; }
        /// <summary>
        /// The change up to which the report has taken in changes; TimelineReportUpdater.IsValid
        /// requires it to equal its subscription's own position.
        /// </summary>
        public RandomSequence SubscriptionPosition { get; }
        public DateTime? MinTime { get; }
        public RandomSequence Timestamp { get; }

        public Report(string reportName, string timelinePublishKey, string timelineKey, string subscriptionKey, RandomSequence subscriptionPosition, DateTime? minTime, RandomSequence timestamp)
        {
            ReportName = reportName;
            TimelinePublishKey = timelinePublishKey;
            TimelineKey = timelineKey;
            SubscriptionKey = subscriptionKey;
            SubscriptionPosition = subscriptionPosition;
            MinTime = minTime;
            Timestamp = timestamp;
        }
    }
}
