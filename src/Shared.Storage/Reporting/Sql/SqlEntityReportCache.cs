/*
 * Caches each report's timeline and SqlReport row, keyed by the timeline publish key.
 * EnsurePopulatedAsync loads them all once under a lock, and Set and Remove keep the cache current
 * afterwards. Entries set or removed before the first load finishes take precedence over the
 * loaded ones. Get returns null for any key not cached, including before the load.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Reporting.Sql
{
    /// <summary>The timeline and report row of every report by timeline publish key, loaded once.</summary>
    public class SqlEntityReportCache
    {
        private readonly ConcurrentDictionary<string, Tuple<ReportTimeline, SqlReport>> _byTimelinePublishKey = new ConcurrentDictionary<string, Tuple<ReportTimeline, SqlReport>>();
        private readonly SemaphoreSlim _populateLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Keys removed before population ends; the load skips them so a stale loaded row can't
        /// bring a removed report back.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> _removedWhileLoading = new ConcurrentDictionary<string, bool>();
        /// <summary>
        /// Volatile so the unlocked check in EnsurePopulatedAsync sees a flag set on another
        /// thread.
        /// </summary>
        private volatile bool _isPopulated;

        public async Task EnsurePopulatedAsync(Func<CancellationToken, Task<Tuple<ReportTimeline, SqlReport>[]>> loadAsync, CancellationToken cancellationToken)
        {
            // Fast path once loaded, without taking the lock.
            if (_isPopulated)
            {
                return;
            }

            await _populateLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Checked again under the lock, because another caller may have finished loading
                // while this one waited.
                if (_isPopulated)
                {
                    return;
                }

                // Entries set or removed while loading are newer than the loaded ones, so they are kept, or stay out.
                foreach (var item in await loadAsync(cancellationToken).ConfigureAwait(false))
                {
                    if (!_removedWhileLoading.ContainsKey(item.Item2.Report.TimelinePublishKey))
                    {
                        // TryAdd keeps an entry that Set added during the load instead of
                        // overwriting it with the older loaded one.
                        _byTimelinePublishKey.TryAdd(item.Item2.Report.TimelinePublishKey, item);
                    }
                }

                // Set only after a load succeeds; if loadAsync throws, the flag stays false and
                // the next call loads again.
                _isPopulated = true;
            }
            finally
            {
                // Released after a failed or cancelled load too, so later callers are not blocked.
                _populateLock.Release();
            }
        }

        public Tuple<ReportTimeline, SqlReport> Get(string timelinePublishKey)
        {
            return _byTimelinePublishKey.TryGetValue(timelinePublishKey, out var item) ? item : null;
        }

        public void Set(SqlReport report, ReportTimeline timeline)
        {
            // Replaces any entry for the key, loaded or not, and works before population as well.
            _byTimelinePublishKey[report.Report.TimelinePublishKey] = Tuple.Create(timeline, report);
        }

        public void Remove(string timelinePublishKey)
        {
            _byTimelinePublishKey.TryRemove(timelinePublishKey, out _);
            // Before population ends, the key is also remembered so the pending load won't add it;
            // afterwards, removing it from the dictionary is enough.
            if (!_isPopulated)
            {
                _removedWhileLoading[timelinePublishKey] = true;
            }
        }
    }
}
