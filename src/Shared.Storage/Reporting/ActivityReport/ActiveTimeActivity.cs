/*
 * Holds one activity as read for active-time queries: its name, optional group list id, optional
 * active flag, and start and end times, all set once by the constructor.
 */
using System;

namespace Shared.Storage.Reporting.ActivityReport
{
    public class ActiveTimeActivity
    {
        public string Name { get; }
        public int? GroupListId { get; }
        public bool? IsActive { get; }
        public DateTime StartTime { get; }
        public DateTime EndTime { get; }

        public ActiveTimeActivity(string name, int? groupListId, bool? isActive, DateTime startTime, DateTime endTime)
        {
            Name = name;
            GroupListId = groupListId;
            IsActive = isActive;
            StartTime = startTime;
            EndTime = endTime;
        }
    }
}
