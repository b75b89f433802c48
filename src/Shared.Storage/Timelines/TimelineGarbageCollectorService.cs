/*
 * Runs a periodic timeline clean-up pass driven by a one-shot timer. Each pass first deletes
 * unused change logs for every timeline that has undo change logs, locking each timeline for
 * update, and then runs the timeline service's own garbage collection. The timer is restarted only
 * after a pass finishes, so passes never overlap. An async lock is shared with StopAsync, so
 * stopping waits for a running pass and blocks any later one.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.StartupServices;
using Shared.Storage.Timelines.Locking;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

namespace Shared.Storage.Timelines
{
    public class TimelineGarbageCollectorService : IStartupService
    {
        private readonly ITimelineService _timelineService;
        private readonly TimelineLockService _timelineLockService;

        private readonly System.Timers.Timer _timer;
        /// <summary>
        /// Set under _lock by StopAsync and checked by each pass, so a timer event that fires after
        /// stopping does no work.
        /// </summary>
        private bool _isStopped;
        private readonly AsyncLock _lock = new AsyncLock();

        public TimelineGarbageCollectorService(GlobalAppSettings appSettings, ITimelineService timelineService, TimelineLockService timelineLockService)
        {
            _timelineService = timelineService;
            _timelineLockService = timelineLockService;

            var interval = appSettings.GetSnapshot().Get<int>("timeline.database.garbageCollectorInterval");
            if (interval > 0)
            {
                // The setting is in seconds; the long multiply keeps large values from overflowing
                // int, so 300 becomes 300000 ms, which is five minutes. AutoReset is off so the
                // finally block in CollectGarbageAsync rearms the timer. With zero or a negative
                // interval no timer exists, and every _timer use is null-guarded except that
                // restart.
                _timer = new System.Timers.Timer(interval * 1000L) { AutoReset = false };
                _timer.Elapsed += (sender, args) => OnTimerElapsed().Forget();
            }
        }

        public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            _timer?.Start();
            return Task.FromResult(StartupServiceStartResult.Started);
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            using (await _lock.LockAsync(cancellationToken).ConfigureAwait(false))
            {
                _isStopped = true;
                _timer?.Dispose();
            }
        }

        private async Task CollectGarbageAsync()
        {
            using (await _lock.LockAsync().ConfigureAwait(false))
            {
                // Returning here skips the finally block, so the disposed timer is not started
                // again.
                if (_isStopped)
                    return;

                try
                {
                    var timelines = await _timelineService.GetTimelinesAsync(CancellationToken.None).ConfigureAwait(false);

                    foreach (var timeline in timelines.Where(t => t.UndoChangeLogs.Any()))
                    {
                        // The per-timeline catch logs the error and moves on to the next timeline;
                        // the three-second lock wait bounds how long one timeline can delay the
                        // pass.
                        try
                        {
                            using var timelineLock = await _timelineLockService.LockAndGetTimelineForUpdateAsync(timeline.TimelineKey, TimeSpan.FromSeconds(3), CancellationToken.None).ConfigureAwait(false);
                            await _timelineService.DeleteUnusedChangeLogsAsync(timelineLock.Timeline, CancellationToken.None);
                        }
                        catch (Exception ex)
                        {
                            ApplicationLog.WriteError(ex);
                        }
                    }

                    await _timelineService.CollectGarbageAsync(
                        TimeSpan.FromMinutes(10),
                        TimeSpan.FromHours(1),
                        TimeSpan.FromMinutes(10),
                        10000,
                        CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                }
                finally
                {
                    // Runs after success or failure alike, so an error in one pass does not stop
                    // later passes.
                    _timer.Start();
                }
            }
        }

        private async Task OnTimerElapsed()
        {
            using var task = Profiler.NewTask("TimelineGarbageCollectorService.CollectTimer");
            await CollectGarbageAsync().ConfigureAwait(false);
        }
    }
}
