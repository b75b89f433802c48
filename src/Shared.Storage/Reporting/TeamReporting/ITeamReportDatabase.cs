/*
 * Reads the team report's teams and current timestamp, applies a TeamReportUpdate that returns a
 * RandomSequence timestamp, and deletes a report given its timestamp.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Reporting.TeamReporting
{
    public interface ITeamReportDatabase
    {
        Task<RandomSequence> GetReportTimestampAsync(CancellationToken cancellationToken);
        Task<RandomSequence> UpdateReportAsync(TeamReportUpdate update, CancellationToken cancellationToken);
        Task DeleteReportAsync(RandomSequence timestamp, CancellationToken cancellationToken);
        Task<ReportTeam[]> GetTeamsAsync(CancellationToken cancellationToken);
    }
}
