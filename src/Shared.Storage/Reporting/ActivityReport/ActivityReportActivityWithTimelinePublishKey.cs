/*
 * Pairs an activity with a timeline publish key.
 */
namespace Shared.Storage.Reporting.ActivityReport
{
    public class ActivityReportActivityWithTimelinePublishKey
    {
        public ActivityReportActivity ActivityReportActivity { get; set; }
        public string TimelinePublishKey { get; set; }
    }
}
