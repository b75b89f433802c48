/*
 * Pairs two arrays of activity report time deltas, one for groups and one for group lists, stored
 * as passed in.
 */
namespace Shared.Storage.Reporting.ActivityReport
{
    public class TimeDeltas
    {
        public ActivityReportTimeDelta[] GroupTimeDeltas { get; }
        public ActivityReportTimeDelta[] GroupListTimeDeltas { get; }

        public TimeDeltas(ActivityReportTimeDelta[] groupTimeDeltas, ActivityReportTimeDelta[] groupListTimeDeltas)
        {
            GroupTimeDeltas = groupTimeDeltas;
            GroupListTimeDeltas = groupListTimeDeltas;
        }
    }
}
