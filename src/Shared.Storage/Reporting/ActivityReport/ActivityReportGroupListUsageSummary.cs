/*
 * Immutable usage figures for one group list: its total seconds, the last time it was used and a
 * usage count.
 */
using System;

namespace Shared.Storage.Reporting.ActivityReport
{
    public class ActivityReportGroupListUsageSummary
    {
        public int GroupListId { get; }
        public long TotalSeconds { get; }
        public DateTime LastUsed { get; }
        public int UsageCount { get; }

        public ActivityReportGroupListUsageSummary(int groupListId, long totalSeconds, DateTime lastUsed, int usageCount)
        {
            GroupListId = groupListId;
            TotalSeconds = totalSeconds;
            LastUsed = lastUsed;
            UsageCount = usageCount;
        }
    }
}
