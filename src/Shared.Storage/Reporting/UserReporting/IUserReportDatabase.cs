/*
 * Storage of the user report: its timestamp (null when none is stored), updates applied against a
 * timestamp, deletion, and reading the stored users.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Reporting.UserReporting
{
    public interface IUserReportDatabase
    {
        Task<RandomSequence> GetReportTimestampAsync(CancellationToken cancellationToken);
        Task<RandomSequence> UpdateReportAsync(UserReportUpdate update, CancellationToken cancellationToken);
        Task DeleteReportAsync(RandomSequence timestamp, CancellationToken cancellationToken);
        Task<ReportUser[]> GetUsersAsync(CancellationToken cancellationToken);
    }
}
