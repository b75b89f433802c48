/*
 * One team as the team report stores it, with its members as an array and any further values as
 * string pairs in Other.
 */
using System;
using System.Collections.Generic;

namespace Shared.Storage.Reporting.TeamReporting
{
    public class ReportTeam
    {
        public int TeamId { get; set; }
        public string Name { get; set; }
        public ReportTeamMember[] Members { get; set; }
        public DateTime UpdatedUtcTime { get; set; }
        public RandomSequence Timestamp { get; set; }
        public Dictionary<string, string> Other { get; set; }
    }
}
