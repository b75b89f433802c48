/*
 * Storage for the environment report: its timestamp, its environment rows, and update and delete
 * of the whole report, where an update returns the report's next timestamp.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Reporting.EnvironmentReporting
{
    public interface IEnvironmentReportDatabase
    {
        Task<RandomSequence> GetReportTimestampAsync(CancellationToken cancellationToken);
        Task<RandomSequence> UpdateReportAsync(EnvironmentReportUpdate update, CancellationToken cancellationToken);
        Task DeleteReportAsync(RandomSequence timestamp, CancellationToken cancellationToken);
        Task<ReportEnvironment[]> GetEnvironmentsAsync(CancellationToken cancellationToken);
    }
}
