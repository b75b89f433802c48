/*
 * Contract for one report kind that is built from timeline changes. Update and trim calls take a
 * report and return a report, and deletes take a publish key with a timestamp.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;

namespace Shared.Storage.Reporting
{
    /// <summary>Turns the changes of timelines into one kind of report.</summary>
    public interface IReportGenerator
    {
        Task BeforeUpdateReportsAsync(CancellationToken cancellationToken);
        Task BeforeDeleteAllReportsAsync(CancellationToken cancellationToken);
        /// <summary>
        /// Lets each generator choose which timelines it reports on.
        /// </summary>
        bool IsTimelineValid(Timeline timeline);
        Task<Report[]> GetReportsAsync(CancellationToken cancellationToken);
        Task<Report> GetReportAsync(string timelinePublishKey, CancellationToken cancellationToken);
        /// <summary>
        /// The minimum time is nullable.
        /// </summary>
        Task<Report> DeleteBeforeMinTimeAsync(Report report, DateTime? minTime, CancellationToken cancellationToken);
        Task<Report> UpdateReportAsync(Report report, Timeline timeline, Change[] changes, CancellationToken cancellationToken);
        Task DeleteReportAsync(string timelinePublishKey, RandomSequence timestamp, CancellationToken cancellationToken);
        Task CollectGarbageAsync(CancellationToken cancellationToken);
    }
}
