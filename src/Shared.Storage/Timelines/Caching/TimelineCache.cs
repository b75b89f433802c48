/*
 * StartAsync loads the timelines once, then starts a background loop that reloads them every two
 * seconds until StopAsync cancels it and returns the loop task to await. Each reload swaps in a
 * new dictionary instead of changing the old one, so Get and Timelines see either the whole
 * previous set or the whole new one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Shared.Storage.Timelines.Caching
{
    /// <summary>
    /// All timelines, read again from the timeline database every few seconds while started, so that a timeline saved or deleted
    /// by any process is published as a <see cref="TimelineCacheUpdated"/>.
    /// </summary>
    public class TimelineCache : ITimelineCache, IObservable<TimelineCacheUpdated>, IStartupService
    {
        private static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(2);
        private readonly ITimelineDatabase _timelineDatabase;
        private readonly Subject<TimelineCacheUpdated> _updatedSubject = new Subject<TimelineCacheUpdated>();
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Replaced as a whole on each refresh and never changed in place; it starts empty, so Get
        /// returns null before StartAsync.
        /// </summary>
        private Dictionary<string, Timeline> _timelineByKey = new Dictionary<string, Timeline>();
        /// <summary>
        /// Completed until StartAsync runs, so StopAsync before a start returns at once.
        /// </summary>
        private Task _refreshTask = Task.CompletedTask;

        public TimelineCache(ITimelineDatabase timelineDatabase)
        {
            _timelineDatabase = timelineDatabase;
        }

        /// <summary>
        /// Copies the values of whichever dictionary is current at the time of the call.
        /// </summary>
        public Timeline[] Timelines => _timelineByKey.Values.ToArray();

        public Timeline Get(string timelineKey)
        {
            return _timelineByKey.GetValueOrDefault(timelineKey);
        }

        public IDisposable Subscribe(IObserver<TimelineCacheUpdated> observer)
        {
            return _updatedSubject.Subscribe(observer);
        }

        public async Task RefreshAsync(CancellationToken cancellationToken)
        {
            var before = _timelineByKey;
            // ToDictionary throws on duplicate timeline keys, and since that happens before the
            // swap, the previous dictionary stays in place.
            var after = (await _timelineDatabase.GetTimelinesAsync(true, cancellationToken).ConfigureAwait(false)).ToDictionary(t => t.TimelineKey);
            _timelineByKey = after;
            // A key present on only one side compares against null and is always reported; e.g.
            // before {A:t1, B:t2} and after {B:t3, C:t4} publishes A, B and C. Events go out after
            // the swap, so handlers already see the new set.
            before.Keys.Union(after.Keys)
                .Where(k => !Equals(before.GetValueOrDefault(k)?.Timestamp, after.GetValueOrDefault(k)?.Timestamp))
                .Each(k => _updatedSubject.OnNext(new TimelineCacheUpdated(k)));
        }

        public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            await RefreshAsync(cancellationToken).ConfigureAwait(false);
            _refreshTask = StartRefreshingAsync(_cancellationTokenSource.Token);
            return StartupServiceStartResult.Started;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            // Cancels both the delay and any refresh in progress; the returned task completes when
            // the loop exits.
            _cancellationTokenSource.Cancel();
            return _refreshTask;
        }

        private async Task StartRefreshingAsync(CancellationToken cancellationToken)
        {
            try
            {
                while (true)
                {
                    // Waits before each reload because StartAsync already did the first one;
                    // cancellation during the wait ends the loop through the outer catch.
                    await Task.Delay(RefreshInterval, cancellationToken).ConfigureAwait(false);
                    try
                    {
                        // Other failures are logged and the loop goes on to the next interval;
                        // once cancellation is requested the filter lets exceptions pass, so an
                        // OperationCanceledException ends the loop quietly while any other
                        // exception faults the loop task.
                        await RefreshAsync(cancellationToken).ConfigureAwait(false);
                    }
                    catch (Exception e) when (!cancellationToken.IsCancellationRequested)
                    {
                        ApplicationLog.WriteError(e);
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }
    }
}
