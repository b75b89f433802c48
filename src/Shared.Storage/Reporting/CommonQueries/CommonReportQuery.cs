using System.Collections.Generic;
using System.Linq;
using Shared.Storage.Teams;

namespace Shared.Storage.Reporting.CommonQueries
{
    /// <summary>What every report query reads: the timelines (and, when known, their teams), the day start and the group type.</summary>
    public class CommonReportQuery
    {
        public CommonReportTimeline[] Timelines { get; }
        public Dictionary<Team, CommonReportTimeline[]> TimelinesByTeam { get; }
        public int ShiftDayStart { get; }
        public ReportGroupType? GroupType { get; }

        public CommonReportQuery(CommonReportTimeline[] timelines, Dictionary<Team, CommonReportTimeline[]> timelinesByTeam, int shiftDayStart, ReportGroupType? groupType)
        {
            Timelines = timelines;
            TimelinesByTeam = timelinesByTeam;
            ShiftDayStart = shiftDayStart;
            GroupType = groupType;
        }

        public string[] GetTimelinePublishKeys()
        {
            return Timelines.Select(t => t.TimelinePublishKey).ToArray();
        }
    }
}
