/*
 * One activity as stored in an activity report: its name, its group and group list ids and their
 * common ids, its time span, notes, and CurrentChangeId as the stamp of its latest change. Other
 * holds any further fields as a dynamic object.
 */
using System;
using System.Dynamic;

namespace Shared.Storage.Reporting.ActivityReport
{
    public class ActivityReportActivity
    {
        public int ActivityId { get; set; }
        public string Name { get; set; }
        public int? GroupId { get; set; }
        public int? CommonGroupId { get; set; }
        public int? GroupListId { get; set; }
        public int? CommonGroupListId { get; set; }
        public bool? IsActive { get; set; }
        public bool? IsBillable { get; set; }
        public DateTimeOffset StartTime { get; set; }
        public DateTimeOffset EndTime { get; set; }
        public string Notes { get; set; }
        public int? RelatedActivityId { get; set; }
        public string SourceId { get; set; }
        public RandomSequence CurrentChangeId { get; set; }
        public ExpandoObject Other { get; set; }
    }
}
