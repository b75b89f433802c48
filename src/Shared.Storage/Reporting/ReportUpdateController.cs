/*
 * Drives a single background loop of ReportUpdater.PerformUpdateAsync rounds until stopped. A
 * round that updated something is followed at once by another. Otherwise, at most once an hour,
 * the report generator collects garbage before the wait. Errors are logged and followed by a
 * minute's pause, while cancellation ends the loop quietly. StartUpdating and StopUpdatingAsync
 * share the cancellation source and the running task.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Logging;

namespace Shared.Storage.Reporting
{
    /// <summary>Runs the report updates while started: an update round, then a wait for the next timeline or report change (at most a minute) when nothing was updated.</summary>
    public class ReportUpdateController
    {
        private static readonly TimeSpan MaxWaitTime = TimeSpan.FromMinutes(1);
        private static readonly TimeSpan GarbageCollectionInterval = TimeSpan.FromHours(1);

        private readonly ReportUpdater _reportUpdater;
        private readonly ReportUpdateWaiter _reportUpdateWaiter;
        private readonly IReportGenerator _reportGenerator;
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Starts completed, so StopUpdatingAsync without a prior start returns at once.
        /// </summary>
        private Task _updateTask = Task.CompletedTask;

        public ReportUpdateController(ReportUpdater reportUpdater, ReportUpdateWaiter reportUpdateWaiter, IReportGenerator reportGenerator)
        {
            _reportUpdater = reportUpdater;
            _reportUpdateWaiter = reportUpdateWaiter;
            _reportGenerator = reportGenerator;
        }

        public void StartUpdating()
        {
            _cancellationTokenSource = new CancellationTokenSource();
            _updateTask = UpdateAsync(_cancellationTokenSource.Token);
        }

        public async Task StopUpdatingAsync(CancellationToken cancellationToken)
        {
            _cancellationTokenSource?.Cancel();
            // The token only limits how long the caller waits; the loop itself stops because of
            // the source cancelled above.
            await _updateTask.WaitAsync(cancellationToken).ConfigureAwait(false);
        }

        private async Task UpdateAsync(CancellationToken cancellationToken)
        {
            var sinceGarbageCollection = Stopwatch.StartNew();
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // Reset before each round, so the wait below ends early only for a signal
                    // given since this round began.
                    _reportUpdateWaiter.Reset();
                    if (await _reportUpdater.PerformUpdateAsync(cancellationToken).ConfigureAwait(false))
                    {
                        // Something was updated, so the next round starts without waiting.
                        continue;
                    }
                    // Collection only happens in rounds that updated nothing, so a busy stretch
                    // can postpone it past the hour.
                    if (sinceGarbageCollection.Elapsed > GarbageCollectionInterval)
                    {
                        await _reportGenerator.CollectGarbageAsync(cancellationToken).ConfigureAwait(false);
                        sinceGarbageCollection.Restart();
                    }
                    // Ends at the first of a waiter signal or a minute passing; on cancellation
                    // the delay completes as canceled, which WhenAny does not rethrow, and the
                    // loop condition then ends the loop.
                    await Task.WhenAny(_reportUpdateWaiter.Wait(), Task.Delay(MaxWaitTime, cancellationToken)).ConfigureAwait(false);
                }
                catch (Exception e) when (!cancellationToken.IsCancellationRequested)
                {
                    ApplicationLog.WriteError(e);
                    // Wrapping the delay in WhenAny keeps a cancellation during this pause from
                    // throwing out of the catch block.
                    await Task.WhenAny(Task.Delay(MaxWaitTime, cancellationToken)).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                }
            }
        }
    }
}
