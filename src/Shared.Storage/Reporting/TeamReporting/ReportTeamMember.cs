/*
 * A user id paired with a device display name within a team.
 */
namespace Shared.Storage.Reporting.TeamReporting
{
    public class ReportTeamMember
    {
        public int UserId { get; set; }
        public string DeviceDisplayName { get; set; }
    }
}
