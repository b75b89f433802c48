/*
 * Timeline operations for callers above the storage layer: reads, subscription management and
 * cleanup, with subscriptions created from a name and keys rather than a caller-chosen key.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Timelines.ChangeLogs;

namespace Shared.Storage.Timelines
{
    public interface ITimelineService
    {
        Task<Timeline> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken);
        Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken);
        /// <summary>
        /// Removes the timeline's undo change logs that have no committed range, and does nothing
        /// when there are none.
        /// </summary>
        Task DeleteUnusedChangeLogsAsync(Timeline timeline, CancellationToken cancellationToken);
        Task<Change[]> GetChangesAsync(string changeLogKey, int fromSequence, int toSequence, int maxChangeCount, CancellationToken cancellationToken);
        /// <summary>
        /// Takes a timeline key, not a change-log key, and resolves it to the timeline's public
        /// change log.
        /// </summary>
        Task<Dictionary<int, string>> GetEntitySourceIdsAsync(string timelineKey, string entityType, int[] entityIds, CancellationToken cancellationToken);
        Task<TimelineSubscription[]> GetSubscriptionsAsync(string subscriptionName, CancellationToken cancellationToken);
        Task<TimelineSubscription> GetSubscriptionAsync(string subscriptionName, string timelinePublishKey, CancellationToken cancellationToken);
        Task<TimelineSubscription> CreateSubscriptionAsync(string subscriptionName, string timelineKey, string timelinePublishKey, CancellationToken cancellationToken);
        Task<RandomSequence> UpdateSubscriptionAsync(string subscriptionKey, RandomSequence newPosition, RandomSequence timestamp, CancellationToken cancellationToken);
        Task DeleteSubscriptionAsync(string subscriptionKey, RandomSequence timestamp, CancellationToken cancellationToken);
        /// <summary>
        /// Ages are measured from when a change log is first seen unreferenced, from a
        /// subscription's last update, and by the store itself for change-log tables.
        /// </summary>
        Task CollectGarbageAsync(TimeSpan changeLogTableMaxAge, TimeSpan changeLogMaxAge, TimeSpan subscriptionMaxAge, int maxTimelineHistoryEntryCount, CancellationToken cancellationToken);
    }
}
