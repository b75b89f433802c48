using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Profiling;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.Caching;

namespace Shared.Storage.Reporting
{
    /// <summary>
    /// Keeps the report of one timeline in step with it: reads the timeline's new changes after its report subscription's position,
    /// hands them to the report generator and moves the subscription on.
    /// </summary>
    public class TimelineReportUpdater : IDisposable
    {
        /// <summary>A timeline with at most this many changes to read is updated in real time.</summary>
        private const int RealTimeChangeCount = 100;

        private readonly ITimelineService _timelineService;
        private readonly ITimelineCache _timelineCache;
        private readonly IReportGenerator _reportGenerator;
        private readonly string _timelineKey;
        private TimelineSubscription _subscription;
        private Report _report;

        public string TimelinePublishKey { get; }

        public Timeline Timeline { get; private set; }

        /// <summary>The timeline exists, and the subscription and report are at one position of it.</summary>
        public bool IsValid => Timeline != null
            && _subscription.IsValidForTimeline(Timeline)
            && Equals(_report?.SubscriptionPosition, _subscription?.SubscriptionPosition)
            && (_report == null || _report.SubscriptionKey == _subscription?.SubscriptionKey);

        public bool HasChanges => Timeline?.GetLastChangeId() != null && !Timeline.GetLastChangeId().Equals(_subscription?.SubscriptionPosition);

        public bool IsRealTime => HasChanges && Timeline.GetLastChangeId().Sequence - GetFromSequence() < RealTimeChangeCount;

        public TimelineReportUpdater(ITimelineService timelineService, ITimelineCache timelineCache, IReportGenerator reportGenerator, string timelineKey, string timelinePublishKey,
            TimelineSubscription subscription, Report report, CancellationToken cancellationToken)
        {
            _timelineService = timelineService;
            _timelineCache = timelineCache;
            _reportGenerator = reportGenerator;
            _timelineKey = timelineKey;
            TimelinePublishKey = timelinePublishKey;
            _subscription = subscription;
            _report = report;
            Timeline = timelineCache.Get(timelineKey);
        }

        /// <summary>Takes the timeline from the cache again; a null key stands for any timeline.</summary>
        public void OnTimelineCacheUpdated(string timelineKey)
        {
            if (timelineKey == null || timelineKey == _timelineKey)
            {
                Timeline = _timelineCache.Get(_timelineKey);
            }
        }

        public async Task DeleteBeforeMinTimeAsync(DateTime minTime, CancellationToken cancellationToken)
        {
            if (_report?.Timestamp != null)
            {
                _report = await _reportGenerator.DeleteBeforeMinTimeAsync(_report, minTime, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>Adds up to <paramref name="maxChangeCount"/> of the timeline's new changes to its report; false when there were none.</summary>
        public async Task<bool> UpdateAsync(bool isRealTime, int maxChangeCount, DateTime? minTime, CancellationToken cancellationToken)
        {
            using (Profiler.Task("TimelineReportUpdater.Update"))
            {
                try
                {
                    var timeline = Timeline;
                    var changes = await _timelineService.GetChangesAsync(timeline.PublicChangeLogKey, GetFromSequence(), timeline.GetLastChangeId().Sequence, maxChangeCount, cancellationToken)
                        .ConfigureAwait(false);
                    if (!changes.Any())
                    {
                        return false;
                    }

                    _subscription ??= await _timelineService.CreateSubscriptionAsync(ReportNames.GetPublicName(_reportGenerator), _timelineKey, TimelinePublishKey, cancellationToken)
                        .ConfigureAwait(false);
                    var report = _report ?? new Report(null, TimelinePublishKey, _timelineKey, _subscription.SubscriptionKey, null, minTime, null);
                    _report = await _reportGenerator.UpdateReportAsync(report, timeline, changes, cancellationToken).ConfigureAwait(false);

                    var position = changes.Last().ChangeId;
                    var timestamp = await _timelineService.UpdateSubscriptionAsync(_subscription.SubscriptionKey, position, _subscription.Timestamp, cancellationToken).ConfigureAwait(false);
                    _subscription = _subscription.UpdateSubscriptionPosition(position).SetTimestamp(timestamp);
                    return true;
                }
                catch (Exception ex) when (!(ex is OperationCanceledException))
                {
                    throw new TimelineReportException(this, $"Report of timeline '{TimelinePublishKey}' not updated.", ex);
                }
            }
        }

        /// <summary>Deletes the report and subscription of an invalid updater, so that the report is made again; false when the timeline is gone.</summary>
        public async Task<bool> RepairAsync(CancellationToken cancellationToken)
        {
            await DeleteReportAndSubscriptionAsync(cancellationToken).ConfigureAwait(false);
            return Timeline != null;
        }

        public async Task DeleteReportAndSubscriptionAsync(CancellationToken cancellationToken)
        {
            if (_report?.Timestamp != null)
            {
                await _reportGenerator.DeleteReportAsync(TimelinePublishKey, _report.Timestamp, cancellationToken).ConfigureAwait(false);
            }
            if (_subscription?.Timestamp != null)
            {
                await _timelineService.DeleteSubscriptionAsync(_subscription.SubscriptionKey, _subscription.Timestamp, cancellationToken).ConfigureAwait(false);
            }
            _report = null;
            _subscription = null;
        }

        public void Dispose()
        {
        }

        private int GetFromSequence()
        {
            return _subscription?.SubscriptionPosition?.Sequence + 1 ?? Timeline.PublicChangeLog.CommitedRange.From.Sequence;
        }
    }
}
