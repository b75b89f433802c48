/*
 * Immutable record of one activity's time span together with its group id, group list id and
 * active flag; unlike ActivityReportActivity, the flag here is not nullable.
 */
using System;

namespace Shared.Storage.Reporting.ActivityReport
{
    public class ActivityReportActivityTime
    {
        public int? GroupId { get; }
        public int? GroupListId { get; }
        public bool IsActive { get; }
        public DateTimeOffset StartTime { get; }
        public DateTimeOffset EndTime { get; }

        public ActivityReportActivityTime(int? groupId, int? groupListId, bool isActive, DateTimeOffset startTime, DateTimeOffset endTime)
        {
            GroupId = groupId;
            GroupListId = groupListId;
            IsActive = isActive;
            StartTime = startTime;
            EndTime = endTime;
        }
    }
}
