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
        Task<Timeline> GetTimelineAsync(string timelineKey, bool invalidateCache, CancellationToken cancellationToken);
        Task<Timeline[]> GetTimelinesAsync(bool invalidateCache, CancellationToken cancellationToken);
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
        Task DeleteChangeLogAsync(string changeLogKey, RandomSequence timestamp, CancellationToken cancellationToken);
        Task<TimelineSubscription[]> GetSubscriptionsAsync(CancellationToken cancellationToken);
        Task DeleteSubscriptionAsync(string subscriptionKey, RandomSequence timestamp, CancellationToken cancellationToken);
        Task DeleteOldTimelineHistoryEntriesAsync(int maxKeepCount, CancellationToken cancellationToken);
        Task CollectGarbageAsync(TimeSpan maxAge, CancellationToken cancellationToken);
    }
}
