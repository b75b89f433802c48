using System;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Timelines
{
    public interface ITimelineService
    {
        Task<Timeline> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken);
        Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken);
        Task DeleteUnusedChangeLogsAsync(Timeline timeline, CancellationToken cancellationToken);
        Task CollectGarbageAsync(TimeSpan changeLogTableMaxAge, TimeSpan changeLogMaxAge, TimeSpan subscriptionMaxAge, int maxTimelineHistoryEntryCount, CancellationToken cancellationToken);
    }
}
