/*
 * Storage contract for timelines, their change logs, subscriptions, entity source maps and
 * timeline history, with every call asynchronous and cancellable. TimelineService sits over it: it
 * reads timelines, saves updated copies, and deletes change logs and subscriptions by key together
 * with the timestamp it last read for them.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.Diagnostics;

namespace Shared.Storage.Timelines
{
    public interface ITimelineDatabase
    {
        /// <summary>
        /// TimelineService passes false for its normal reads and true only when collecting garbage,
        /// so the cache is invalidated just for that pass.
        /// </summary>
        Task<Timeline> GetTimelineAsync(string timelineKey, bool invalidateCache, CancellationToken cancellationToken);
        Task<Timeline[]> GetTimelinesAsync(bool invalidateCache, CancellationToken cancellationToken);
        /// <summary>
        /// Takes both the timeline as read and its updated copy; TimelineService passes null for
        /// the change, entity-source and history arguments when it only removes undo change logs.
        /// </summary>
        Task<Timeline> SaveTimelineAsync(
            Timeline currentTimeline,
            Timeline updatedTimeline,
            IDictionary<string, Change[]> changesToAddByChangeLogKey,
            EntitySourceMapEntry[] entitySourceCreates,
            EntitySourceMapEntry[] entitySourceUpdates,
            TimelineHistoryEntry timelineHistoryEntry,
            CancellationToken cancellationToken);
        Task<string[]> GetChangeLogKeysAsync(CancellationToken cancellationToken);
        Task<ChangeLog> GetChangeLogAsync(string changeLogKey, CancellationToken cancellationToken);
        Task<Change[]> GetChangesAsync(string changeLogKey, int fromSequence, int toSequence, int maxChangeCount, CancellationToken cancellationToken);
        /// <summary>
        /// The timestamp is the one read with the change log; TimelineService gets it from
        /// GetChangeLogAsync, which may yield null, before deleting.
        /// </summary>
        Task DeleteChangeLogAsync(string changeLogKey, RandomSequence timestamp, CancellationToken cancellationToken);
        Task<TimelineSubscription[]> GetSubscriptionsAsync(CancellationToken cancellationToken);
        Task<TimelineSubscription> GetSubscriptionAsync(string subscriptionName, string timelinePublishKey, CancellationToken cancellationToken);
        Task<TimelineSubscription> CreateSubscriptionAsync(string subscriptionKey, string subscriptionName, string timelineKey, string timelinePublishKey, CancellationToken cancellationToken);
        Task<RandomSequence> UpdateSubscriptionAsync(string subscriptionKey, RandomSequence newPosition, RandomSequence timestamp, CancellationToken cancellationToken);
        Task DeleteSubscriptionAsync(string subscriptionKey, RandomSequence timestamp, CancellationToken cancellationToken);
        Task DeleteOldTimelineHistoryEntriesAsync(int maxKeepCount, CancellationToken cancellationToken);
        Task<Dictionary<int, string>> GetEntitySourceIdsAsync(string changeLogKey, string entityType, int[] entityIds, CancellationToken cancellationToken);
        Task CollectGarbageAsync(TimeSpan maxAge, CancellationToken cancellationToken);
    }
}
