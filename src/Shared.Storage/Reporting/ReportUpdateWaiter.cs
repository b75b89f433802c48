/*
 * Turns timeline cache updates and report deletions into one awaitable signal. Wait subscribes to
 * both streams on first use and returns a shared task that either event completes. Reset arms a
 * fresh pending task for the next round, and Dispose drops the subscriptions. One lock guards all
 * state, because the handlers can run on other threads than the callers.
 */
using System;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Shared.Storage.Timelines.Caching;

namespace Shared.Storage.Reporting
{
    public class ReportUpdateWaiter : IDisposable
    {
        private readonly IObservable<TimelineCacheUpdated> _timelineCacheUpdatedObservable;
        private readonly IObservable<ReportDeleted> _reportDeletedObservable;

        private readonly object _syncRoot = new object();

        private IDisposable _timelineCacheUpdatedSubscription;
        private IDisposable _reportDeletedSubscription;
        private TaskCompletionSource<bool> _taskCompletionSource;

        public ReportUpdateWaiter(IObservable<TimelineCacheUpdated> timelineCacheUpdatedObservable, IObservable<ReportDeleted> reportDeletedObservable)
        {
            _timelineCacheUpdatedObservable = timelineCacheUpdatedObservable;
            _reportDeletedObservable = reportDeletedObservable;
        }

        public Task Wait()
        {
            lock (_syncRoot)
            {
                // Each subscription is made only once, so repeated Wait calls never stack up
                // handlers.
                if (_timelineCacheUpdatedSubscription == null)
                {
                    _timelineCacheUpdatedSubscription = _timelineCacheUpdatedObservable.Subscribe(OnTimelineCacheUpdate);
                }

                if (_reportDeletedSubscription == null)
                {
                    // Deletion events are moved onto the task pool scheduler before handling,
                    // whereas cache update events run on whatever thread raises them.
                    _reportDeletedSubscription = _reportDeletedObservable.ObserveOn(Schedulers.TaskPool).SafeSubscribe(OnReportDeleted);
                }

                // Until Reset runs, every Wait returns this same task, so once it has completed,
                // later waits finish at once.
                return (_taskCompletionSource ??= new TaskCompletionSource<bool>()).Task;
            }
        }

        public void Reset()
        {
            lock (_syncRoot)
            {
                // Tasks handed out before this call are not completed by later events. Only waits
                // made after it observe them.
                _taskCompletionSource =  new TaskCompletionSource<bool>();
            }
        }

        public void Dispose()
        {
            lock (_syncRoot)
            {
                _timelineCacheUpdatedSubscription?.Dispose();
                // Clearing the fields lets a later Wait subscribe again.
                _timelineCacheUpdatedSubscription = null;
                _reportDeletedSubscription?.Dispose();
                _reportDeletedSubscription = null;
            }
        }

        private void OnTimelineCacheUpdate(TimelineCacheUpdated timelineCacheUpdated)
        {
            lock (_syncRoot)
            {
                // The null check covers an event arriving before any task exists. TrySetResult
                // makes repeated events after completion harmless.
                _taskCompletionSource?.TrySetResult(true);
            }
        }

        private void OnReportDeleted(ReportDeleted reportDeleted)
        {
            lock (_syncRoot)
            {
                _taskCompletionSource?.TrySetResult(true);
            }
        }
    }
}
