/*
 * A change to the team report: teams to create and to update, team ids to delete, and a timestamp;
 * the constructor stores each array as given, unchecked.
 */
namespace Shared.Storage.Reporting.TeamReporting
{
    public class TeamReportUpdate
    {
        public RandomSequence Timestamp { get; }
        public ReportTeam[] CreateTeams { get; }
        public ReportTeam[] UpdateTeams { get; }
        public int[] DeleteTeams { get; }

        public TeamReportUpdate(RandomSequence timestamp, ReportTeam[] createTeams, ReportTeam[] updateTeams, int[] deleteTeams)
        {
            Timestamp = timestamp;
            CreateTeams = createTeams;
            UpdateTeams = updateTeams;
            DeleteTeams = deleteTeams;
        }
    }
}
