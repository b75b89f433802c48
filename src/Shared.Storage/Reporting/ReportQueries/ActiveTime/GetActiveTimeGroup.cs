using System;

namespace Shared.Storage.Reporting.ReportQueries.ActiveTime
{
    /// <summary>One team, user or device: the average start and end of its users' days (null when there are none) and the days.</summary>
    public class GetActiveTimeGroup
    {
        public string GroupId { get; }
        public string Name { get; }
        /// <summary>
        /// Null when the group has no day with active time.
        /// </summary>
        public TimeSpan? AverageStartTime { get; }
        public TimeSpan? AverageEndTime { get; }
        /// <summary>
        /// Only days on which some user was active.
        /// </summary>
        public GetActiveTimeDay[] Days { get; }

        public GetActiveTimeGroup(string groupId, string name, TimeSpan? averageStartTime, TimeSpan? averageEndTime, GetActiveTimeDay[] days)
        {
            GroupId = groupId;
            Name = name;
            AverageStartTime = averageStartTime;
            AverageEndTime = averageEndTime;
            Days = days;
        }
    }
}
