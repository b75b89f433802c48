/*
 * Forwards timeline reads and subscription calls to ITimelineDatabase, adding subscription key
 * generation, filtering by subscription name, and cleanup. DeleteUnusedChangeLogsAsync drops empty
 * undo change logs from a timeline by saving a copy first and deleting the logs afterwards.
 * CollectGarbageAsync keeps state across calls: it remembers in memory when each unreferenced
 * change log was first seen and deletes it only after it has stayed unreferenced longer than the
 * given age. It then removes orphaned subscriptions and lets the store trim its tables and
 * history.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Profiling;
using Shared.Storage.Timelines.ChangeLogs;

namespace Shared.Storage.Timelines
{
    /// <summary>The timelines of <see cref="ITimelineDatabase"/> as the locks, the garbage collector and the report updater read them. Takes no timeline lock: its callers hold it.</summary>
    public class TimelineService : ITimelineService
    {
        private readonly ITimelineDatabase _timelineDatabase;
        /// <summary>
        /// Maps a change-log key to a stopwatch started on the first collection run that found the
        /// key unreferenced. It lives only as long as this instance, so a new instance starts every
        /// age again from zero. It is guarded by a lock in CollectGarbageAsync.
        /// </summary>
        private readonly Dictionary<string, Stopwatch> _unusedChangeLogsWithAge = new Dictionary<string, Stopwatch>();

        public TimelineService(ITimelineDatabase timelineDatabase)
        {
            _timelineDatabase = timelineDatabase;
        }

        public Task<Timeline> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken)
        {
            // Reads may come from the store's cache; only garbage collection asks the store to
            // invalidate it.
            return _timelineDatabase.GetTimelineAsync(timelineKey, false, cancellationToken);
        }

        public Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken)
        {
            return _timelineDatabase.GetTimelinesAsync(false, cancellationToken);
        }

        public Task<Change[]> GetChangesAsync(string changeLogKey, int fromSequence, int toSequence, int maxChangeCount, CancellationToken cancellationToken)
        {
            return _timelineDatabase.GetChangesAsync(changeLogKey, fromSequence, toSequence, maxChangeCount, cancellationToken);
        }

        /// <summary>The source ids of entities of the timeline's public change log, by entity id.</summary>
        public async Task<Dictionary<int, string>> GetEntitySourceIdsAsync(string timelineKey, string entityType, int[] entityIds, CancellationToken cancellationToken)
        {
            // Resolves the key to the timeline first, because the store looks up source ids per
            // change log.
            var timeline = await GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
            return await _timelineDatabase.GetEntitySourceIdsAsync(timeline.PublicChangeLogKey, entityType, entityIds, cancellationToken).ConfigureAwait(false);
        }

        public async Task<TimelineSubscription[]> GetSubscriptionsAsync(string subscriptionName, CancellationToken cancellationToken)
        {
            // Loads every subscription and filters by name in memory.
            return (await _timelineDatabase.GetSubscriptionsAsync(cancellationToken).ConfigureAwait(false))
                .Where(s => s.SubscriptionName == subscriptionName)
                .ToArray();
        }

        public Task<TimelineSubscription> GetSubscriptionAsync(string subscriptionName, string timelinePublishKey, CancellationToken cancellationToken)
        {
            return _timelineDatabase.GetSubscriptionAsync(subscriptionName, timelinePublishKey, cancellationToken);
        }

        public Task<TimelineSubscription> CreateSubscriptionAsync(string subscriptionName, string timelineKey, string timelinePublishKey, CancellationToken cancellationToken)
        {
            // Only the generated key is taken from the new subscription; the name and keys are
            // passed again as given.
            var subscription = TimelineSubscription.CreateNew(subscriptionName, timelineKey, timelinePublishKey);
            return _timelineDatabase.CreateSubscriptionAsync(subscription.SubscriptionKey, subscriptionName, timelineKey, timelinePublishKey, cancellationToken);
        }

        public Task<RandomSequence> UpdateSubscriptionAsync(string subscriptionKey, RandomSequence newPosition, RandomSequence timestamp, CancellationToken cancellationToken)
        {
            return _timelineDatabase.UpdateSubscriptionAsync(subscriptionKey, newPosition, timestamp, cancellationToken);
        }

        public Task DeleteSubscriptionAsync(string subscriptionKey, RandomSequence timestamp, CancellationToken cancellationToken)
        {
            return _timelineDatabase.DeleteSubscriptionAsync(subscriptionKey, timestamp, cancellationToken);
        }

        /// <summary>Saves the timeline without its undo change logs that hold no change, then deletes those change logs.</summary>
        public async Task DeleteUnusedChangeLogsAsync(Timeline timeline, CancellationToken cancellationToken)
        {
            using (Profiler.Task("TimelineService.DeleteUnusedChangeLogs"))
            {
                // An undo change log with no committed range counts as holding no change.
                var unusedChangeLogs = timeline.UndoChangeLogs.Where(cl => cl.CommitedRange == null).ToArray();
                if (!unusedChangeLogs.Any())
                {
                    return;
                }
                // Copies the timeline field by field, dropping only the unused undo logs.
                var updatedTimeline = new Timeline(
                    timeline.TimelineKey,
                    timeline.PublishKey,
                    timeline.Name,
                    timeline.OwnerId,
                    timeline.EnvironmentId,
                    timeline.Schema,
                    timeline.SingleInstanceKey,
                    timeline.UpdateProtocol,
                    timeline.Timestamp,
                    timeline.PublicChangeLog,
                    timeline.PrivateChangeLog,
                    timeline.UndoChangeLogs.Except(unusedChangeLogs),
                    timeline.LastUpdate,
                    timeline.DeviceUpdateState,
                    timeline.Properties.Values);
                // Saving first means the stored timeline no longer references the logs when they
                // are deleted; if a delete then fails, that log is left unreferenced, and a later
                // CollectGarbageAsync run can remove it.
                await _timelineDatabase.SaveTimelineAsync(timeline, updatedTimeline, null, null, null, null, cancellationToken).ConfigureAwait(false);
                foreach (var changeLog in unusedChangeLogs)
                {
                    // Each delete passes the timestamp read with the timeline.
                    await _timelineDatabase.DeleteChangeLogAsync(changeLog.ChangeLogKey, changeLog.Timestamp, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Deletes the change logs that no timeline has referenced for <paramref name="changeLogMaxAge"/>, the subscriptions of deleted timelines
        /// not updated for <paramref name="subscriptionMaxAge"/>, the change-log tables left without a change log for <paramref name="changeLogTableMaxAge"/>,
        /// and all but the newest <paramref name="maxTimelineHistoryEntryCount"/> timeline history entries.
        /// </summary>
        public async Task CollectGarbageAsync(TimeSpan changeLogTableMaxAge, TimeSpan changeLogMaxAge, TimeSpan subscriptionMaxAge, int maxTimelineHistoryEntryCount, CancellationToken cancellationToken)
        {
            using (Profiler.Task("TimelineService.CollectGarbage"))
            {
                // Asks the store to invalidate its cache, so references added since the last read
                // are counted and logs in use are not taken as unused.
                var timelines = await _timelineDatabase.GetTimelinesAsync(true, cancellationToken).ConfigureAwait(false);
                // Gathers the keys of every change log referenced by any timeline; an absent
                // public or private log is appended as null and filtered out.
                var usedChangeLogKeys = timelines
                    .SelectMany(t => t.UndoChangeLogs.Append(t.PublicChangeLog).Append(t.PrivateChangeLog))
                    .Where(cl => cl != null)
                    .Select(cl => cl.ChangeLogKey)
                    .ToHashSet();
                // Stored change logs that no timeline references.
                var unusedChangeLogKeys = (await _timelineDatabase.GetChangeLogKeysAsync(cancellationToken).ConfigureAwait(false))
                    .Where(k => !usedChangeLogKeys.Contains(k))
                    .ToHashSet();
                string[] changeLogKeysToDelete;
                // Three steps run under the lock: forget keys that are referenced again or no
                // longer stored, start a stopwatch for newly unreferenced keys, and pick the keys
                // unreferenced for longer than changeLogMaxAge. For example, with runs every 10
                // minutes and a one-hour age, a key first seen unused at 0:00 is picked at about
                // the 1:10 run, because the elapsed time must exceed the age. If a timeline
                // references it again at 0:30, its entry is removed and its clock restarts when it
                // is next found unused.
                lock (_unusedChangeLogsWithAge)
                {
                    _unusedChangeLogsWithAge.Keys.ToArray()
                        .Where(k => !unusedChangeLogKeys.Contains(k))
                        .Each(k => _unusedChangeLogsWithAge.Remove(k));
                    unusedChangeLogKeys
                        .Where(k => !_unusedChangeLogsWithAge.ContainsKey(k))
                        .Each(k => _unusedChangeLogsWithAge.Add(k, Stopwatch.StartNew()));
                    changeLogKeysToDelete = _unusedChangeLogsWithAge
                        .Where(kv => kv.Value.Elapsed > changeLogMaxAge)
                        .Select(kv => kv.Key).ToArray();
                }
                foreach (var changeLogKey in changeLogKeysToDelete)
                {
                    // Rereads the change log to get its current timestamp; a null result means it
                    // is already gone, and it is skipped. Deleted keys stay tracked until the next
                    // run finds them missing from the store.
                    var changeLog = await _timelineDatabase.GetChangeLogAsync(changeLogKey, cancellationToken).ConfigureAwait(false);
                    if (changeLog != null)
                    {
                        await _timelineDatabase.DeleteChangeLogAsync(changeLogKey, changeLog.Timestamp, cancellationToken).ConfigureAwait(false);
                    }
                }

                var timelineKeys = timelines.Select(t => t.TimelineKey).ToHashSet();
                // Selects only subscriptions whose timeline no longer exists and that have not
                // been updated for subscriptionMaxAge. The query is lazy, so it runs during the
                // loop below and reads the current time once for each subscription.
                var subscriptionsToDelete = (await _timelineDatabase.GetSubscriptionsAsync(cancellationToken).ConfigureAwait(false))
                    .Where(s => !timelineKeys.Contains(s.TimelineKey) && DateTime.UtcNow - s.UpdatedUtcTime > subscriptionMaxAge);
                foreach (var subscription in subscriptionsToDelete)
                {
                    await _timelineDatabase.DeleteSubscriptionAsync(subscription.SubscriptionKey, subscription.Timestamp, cancellationToken).ConfigureAwait(false);
                }

                // The store measures table age itself; this class keeps no state for it.
                await _timelineDatabase.CollectGarbageAsync(changeLogTableMaxAge, cancellationToken).ConfigureAwait(false);
                await _timelineDatabase.DeleteOldTimelineHistoryEntriesAsync(maxTimelineHistoryEntryCount, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
