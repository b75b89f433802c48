/*
 * Grants per-key timeline locks through a LockService and can also load the locked timelines from
 * ITimelineService. The LockAndGet methods take the lock first and read afterwards, so the
 * returned timelines are read while the lock is held. If the read fails, including when a timeline
 * does not exist, the lock is released before the exception propagates. Lock timeouts surface as
 * TimelineLockTimeoutException, and disposing the service disposes the LockService.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;

namespace Shared.Storage.Timelines.Locking
{
    public class TimelineLockService : IDisposable
    {
        private readonly ITimelineService _timelineService;
        private readonly LockService _lockService;

        public TimelineLockService(ITimelineService timelineService)
        {
            _timelineService = timelineService;
            _lockService = new LockService();
        }

        public async Task<SingleTimelineLock> LockAndGetTimelineForUpdateAsync(string timelineKey, TimeSpan lockTimeout, CancellationToken cancellationToken)
        {
            var timelineLock = await LockTimelineForUpdateAsync(timelineKey, lockTimeout, cancellationToken).ConfigureAwait(false);
            try
            {
                var timeline = await GetTimelineForUpdateAsync(timelineKey, cancellationToken).ConfigureAwait(false);
                // On success, the returned SingleTimelineLock owns the lock, and the caller must
                // dispose it to release the key.
                return new SingleTimelineLock(timelineLock, timeline);
            }
            catch (Exception)
            {
                timelineLock.Dispose();
                throw;
            }
        }

        public async Task<MultiTimelineLock> LockAndGetTimelinesForUpdateAsync(string[] timelineKeys, TimeSpan lockTimeout, CancellationToken cancellationToken)
        {
            // All keys are locked in one LockManyAsync call before any timeline is read.
            var timelineLock = await LockTimelinesForUpdateAsync(timelineKeys, lockTimeout, cancellationToken).ConfigureAwait(false);
            try
            {
                var timelines = new Timeline[timelineKeys.Length];
                for (var i = 0; i < timelineKeys.Length; i++)
                {
                    var timelineKey = timelineKeys[i];
                    // Timelines are read one at a time in key order, so timelines[i] belongs to
                    // timelineKeys[i]; any missing key aborts the whole call and releases the lock
                    // on every key.
                    timelines[i] = await GetTimelineForUpdateAsync(timelineKey, cancellationToken).ConfigureAwait(false);
                }

                return new MultiTimelineLock(timelineLock, timelines);
            }
            catch (Exception)
            {
                timelineLock.Dispose();
                throw;
            }
        }

        public async Task<IDisposable> LockTimelinesForUpdateAsync(string[] timelineKeys, TimeSpan timeout, CancellationToken cancellationToken)
        {
            try
            {
                return await _lockService.LockManyAsync(timelineKeys, timeout, cancellationToken).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                throw new TimelineLockTimeoutException();
            }
        }

        private async Task<Timeline> GetTimelineForUpdateAsync(string timelineKey, CancellationToken cancellationToken)
        {
            var timeline = await _timelineService.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
            if (timeline == null)
            {
                // A missing timeline is an error here rather than a null result.
                throw new TimelineNotFoundException(timelineKey);
            }

            return timeline;
        }

        /// <summary>
        /// Waits and returns a lock for the specified timeline.
        /// </summary>
        /// <param name="timelineKey">The timeline key to lock.</param>
        /// <returns>Timeline lock object.</returns>
        public async Task<IDisposable> LockTimelineForUpdateAsync(string timelineKey, TimeSpan timeout, CancellationToken cancellationToken)
        {
            try
            {
                return await _lockService.LockSingleAsync(timelineKey, timeout, cancellationToken).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                throw new TimelineLockTimeoutException();
            }
        }

        /// <summary>
        /// Reports the state at the moment of the call, which another caller can change right after
        /// it returns.
        /// </summary>
        public bool IsTimelineLocked(string timelineKey)
        {
            return _lockService.IsLocked(timelineKey);
        }

        public void Dispose()
        {
            _lockService.Dispose();
        }
    }

    /// <summary>
    /// Derives from TimeoutException, so code that catches TimeoutException also catches this type;
    /// the original timeout exception is not kept as an inner exception.
    /// </summary>
    public class TimelineLockTimeoutException : TimeoutException
    {
    }
}
