/*
 * Carries what one call to IActivityReportDatabase.UpdateAsync applies: activities to create,
 * update or delete, the old common keys of groups and group lists by id, flags choosing which
 * group times to update, per-hour time deltas, and the activity time table rows to insert and
 * delete.
 */
using System.Collections.Generic;

namespace Shared.Storage.Reporting.ActivityReport
{
    /// <summary>One update of an activity report: its entities, activities, group times and activity hours.</summary>
    public class ActivityReportUpdate
    {
        public Generator.ReportUpdate ReportUpdate { get; set; }
        public ActivityReportActivity[] CreateActivities { get; set; }
        public ActivityReportActivity[] UpdateActivities { get; set; }
        public int[] DeleteActivityIds { get; set; }
        public bool UpdateActivityNamesWithGroupListNames { get; set; }
        public Dictionary<int, ActivityReportCommonKey> OldGroupKeys { get; set; }
        public Dictionary<int, ActivityReportCommonKey> OldGroupListKeys { get; set; }
        public byte[] CommonReportGroupTypes { get; set; }
        public bool UpdateGroupTimes { get; set; }
        public bool UpdateGroupListTimes { get; set; }
        public ActivityReportTimeDelta[] GroupTimeDeltas { get; set; }
        public ActivityReportTimeDelta[] GroupListTimeDeltas { get; set; }
        public ActivityTimeTableDeltas ActivityTimeTableDeltas { get; set; }
    }
}
