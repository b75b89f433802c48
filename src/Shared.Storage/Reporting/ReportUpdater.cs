/*
 * Keeps one TimelineReportUpdater per timeline publish key and drives report generation in passes.
 * Each PerformUpdateAsync call adds updaters for newly cached, valid timelines, drops error
 * records for keys that no longer have an updater, and skips updaters still waiting out their
 * retry delay. It ranks the rest by priority, trims data older than the configured minimum time,
 * and then updates those with changes. If nothing was updated, it tries to repair the
 * highest-ranked invalid updater. Failures are tracked per key with a stopwatch and a count, every
 * error set or clear is published through Observe, and timeline cache notifications received by
 * the constructor's subscription are passed to every updater.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Clock;
using Oblatix.ManicTime.Shared.DayStartShift;
using Oblatix.ManicTime.Shared.DeviceInformation;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.Caching;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace Shared.Storage.Reporting
{
    public class ReportUpdater : IDisposable
    {
        private readonly GlobalAppSettings _appSettings;
        private readonly ITimelineService _timelineService;
        private readonly ITimelineCache _timelineCache;
        private readonly IReportGenerator _reportGenerator;
        private readonly IDeviceInfoReader _deviceInfoReader;
        private readonly IDisposable _timelineCacheUpdatedSubscription;
        /// <summary>
        /// Filled lazily by GetPriorityPoints from the first device info it sees, and never
        /// refreshed afterwards.
        /// </summary>
        private string _environmentId;
        /// <summary>
        /// Entries are added in TryCreateNewUpdatersAsync and removed only through
        /// RemoveTimelineReportUpdater, which also disposes them. The cache subscription callback
        /// reads the values as well.
        /// </summary>
        private readonly ConcurrentDictionary<string, TimelineReportUpdater> _timelineReportUpdaterByTimelinePublishKey = new ConcurrentDictionary<string, TimelineReportUpdater>();
        /// <summary>
        /// Per-key failure state: a stopwatch restarted at the latest failure and the number of
        /// failures since the last clear. IsTimeForRetry uses both values to decide whether the
        /// updater may run again.
        /// </summary>
        private readonly Dictionary<string, Tuple<Stopwatch, int>> _errorByTimelinePublishKey = new Dictionary<string, Tuple<Stopwatch, int>>();
        private readonly Subject<ReportUpdaterStatusChanged> _statusChangedSubject = new Subject<ReportUpdaterStatusChanged>();

        /// <summary>
        /// The subscription starts receiving immediately, so cache notifications can arrive before
        /// the first update pass. Dispose releases it.
        /// </summary>
        public ReportUpdater(GlobalAppSettings appSettings, ITimelineService timelineService, ITimelineCache timelineCache, IObservable<TimelineCacheUpdated> timelineCacheUpdatedObservable, IReportGenerator reportGenerator, IDeviceInfoReader deviceInfoReader)
        {
            _appSettings = appSettings;
            _timelineService = timelineService;
            _timelineCache = timelineCache;
            _reportGenerator = reportGenerator;
            _deviceInfoReader = deviceInfoReader;
            _timelineCacheUpdatedSubscription = timelineCacheUpdatedObservable.Subscribe(OnTimelineCacheUpdated);
        }

        /// <summary>
        /// Subscribers are called on the task pool, not on the thread that set or cleared the
        /// error. A null exception in the event means the key's error was cleared.
        /// </summary>
        public IObservable<ReportUpdaterStatusChanged> Observe()
        {
            return _statusChangedSubject.ObserveOn(Schedulers.TaskPool);
        }

        /// <summary>
        /// Returns true when any report was updated or when a repair was attempted, even if that
        /// repair failed.
        /// </summary>
        public async Task<bool> PerformUpdateAsync(CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task("PerformUpdate");
            await _reportGenerator.BeforeUpdateReportsAsync(cancellationToken).ConfigureAwait(false);
            await TryCreateNewUpdatersAsync(_reportGenerator, cancellationToken).ConfigureAwait(false);

            // Remove report errors for updaters that are not valid anymore
            _errorByTimelinePublishKey.Keys
                .ToArray()
                .Where(pk => !_timelineReportUpdaterByTimelinePublishKey.ContainsKey(pk))
                .Each(ClearReportError);

            // Exclude report updatrs that are still in error-mode and not enough time has passed to retry them
            var reportUpdatersNotInError = _timelineReportUpdaterByTimelinePublishKey.Values
                .Select(u => new { ReportUpdater = u, Error = _errorByTimelinePublishKey.GetValueOrDefault(u.TimelinePublishKey)})
                .Where(x => x.Error == null || IsTimeForRetry(x.Error.Item1.Elapsed, x.Error.Item2))
                .Select(x => x.ReportUpdater)
                .ToArray();

            var reportUpdated = false;
            // Device info is fetched once per pass and used only to rank updaters.
            var deviceInfo = await _deviceInfoReader.GetDeviceInfoAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Let all updaters know that cache is updated (the correct information is available)
                reportUpdatersNotInError.Each(u => u.OnTimelineCacheUpdated(null));

                // Order updaters based on priority
                var validReportUpdaters = reportUpdatersNotInError.Where(u => u.IsValid).OrderByDescending(ru => GetPriorityPoints(ru, deviceInfo)).ToArray();
                // A null value means no age or date limit is configured, so both deleting old data
                // and limiting the update are skipped.
                var minTime = GetActivityReportMinTime();
                if (minTime != null)
                {
                    // Delete all the data that is outside of settings
                    foreach (var updater in validReportUpdaters)
                    {
                        await updater.DeleteBeforeMinTimeAsync(minTime.Value, cancellationToken);
                    }
                }

                var updatersWithChanges = validReportUpdaters.Where(u => u.HasChanges).ToArray();

                foreach (var timelineReportUpdater in updatersWithChanges)
                {
                    var isRealTime = timelineReportUpdater.IsRealTime;
                    var updated = await timelineReportUpdater.UpdateAsync(isRealTime, 5000, minTime, cancellationToken).ConfigureAwait(false);
                    // Reaching this line means UpdateAsync did not throw, so any earlier error for
                    // the key is cleared, even when nothing was updated.
                    if (_errorByTimelinePublishKey.ContainsKey(timelineReportUpdater.TimelinePublishKey))
                    {
                        ClearReportError(timelineReportUpdater.TimelinePublishKey);
                    }

                    if (updated)
                    {
                        reportUpdated = true;
                        // Real-time updaters keep the loop going. The first non-real-time updater
                        // that reports an update ends the pass. For example, with a real-time tag
                        // updater ranked 9 and a computer usage updater ranked 4, both run, and
                        // the loop stops after the second one.
                        if (!isRealTime)
                        {
                            break;
                        }
                    }
                }

                // Repair is attempted only when the pass produced no update, and at most one
                // updater is repaired per pass.
                if (!reportUpdated)
                {
                    // Try to repair
                    var timelineReportUpdater = reportUpdatersNotInError.OrderByDescending(ru => GetPriorityPoints(ru, deviceInfo)).FirstOrDefault(u => !u.IsValid);
                    // Only updaters that are not in retry backoff are candidates.
                    if (timelineReportUpdater != null)
                    {
                        if (!await timelineReportUpdater.RepairAsync(cancellationToken).ConfigureAwait(false))
                        {
                            // If repair fails, the updater is removed and disposed. While the
                            // timeline is still cached and valid, the next pass creates a fresh
                            // one, because new updaters are chosen by keys missing from the
                            // dictionary.
                            RemoveTimelineReportUpdater(timelineReportUpdater.TimelinePublishKey);
                        }
                        else
                        {
                            // The error stays set while the repaired updater still has changes
                            // pending, so retry backoff keeps applying to it.
                            if (!timelineReportUpdater.HasChanges)
                            {
                                ClearReportError(timelineReportUpdater.TimelinePublishKey);
                            }
                        }

                        return true;
                    }
                }
            }
            catch (TimelineReportException ex)
            {
                ApplicationLog.WriteError(ex);
                // The exception carries the updater that failed, so only that key goes into
                // backoff. Updates that already succeeded in this pass still make the method
                // return true.
                SetReportError(ex.ReportUpdater.TimelinePublishKey, ex);
            }

            return reportUpdated;
        }

        private DateTime? GetActivityReportMinTime()
        {
            var settings = _appSettings.GetSnapshot();
            var maxAgeSetting = settings.Get<int?>("activityReport.maxAge");
            var minDateSetting = settings.Get<DateTime?>("activityReport.minDate");
            var dayStartShift = settings.GetDayStartShift();
            // Combines the current time, the minimum-date setting, the maximum-age setting and the
            // day start shift into one cutoff, which may be null.
            return ReportMinTimeCalculator.GetMinTime(DateTimeNow.Invoke(), minDateSetting, maxAgeSetting, dayStartShift);
        }

        private void RemoveTimelineReportUpdater(string timelinePublishKey)
        {
            // TryRemove makes a missing key a no-op, so removing twice is harmless.
            if (_timelineReportUpdaterByTimelinePublishKey.TryRemove(timelinePublishKey, out var updater))
            {
                updater.Dispose();
            }
        }

        /// <summary>
        /// Each timeline type gets an even base score, and real time adds one, so real time only
        /// reorders updaters within a type. For example, a tag timeline from this environment in
        /// real time scores 9, a tag timeline from another device scores 6 (7 in real time),
        /// computer usage in real time scores 5, and application scores 2.
        /// </summary>
        private int GetPriorityPoints(TimelineReportUpdater updater, DeviceInfo deviceInfo)
        {
            _environmentId ??= deviceInfo.EnvironmentId;

            int points;
            // An updater with a null Timeline fails every type check and gets a base score of 0.
            if (updater.Timeline?.Schema.Type.Name == ChangeLogSchemas.Tag.Type.Name)
            {
                // Timeline tags have priority over activity and computer usage
                // Timeline tags from current device have priority over timeline tags from other devices
                points = updater.Timeline?.EnvironmentId == _environmentId ? 8 : 6;
            }
            else if (updater.Timeline?.Schema.Type.Name == ChangeLogSchemas.ComputerUsage.Type.Name)
            {
                // Computer usage has priority over activity
                points = 4;
            }
            else if (updater.Timeline?.Schema.Type.Name == ChangeLogSchemas.Application.Type.Name)
            {
                points = 2;
            }
            else
            {
                points = 0;
            }

            if (updater.IsRealTime)
            {
                points++;
            }

            return points;
        }

        private void SetReportError(string timelinePublishKey, Exception ex)
        {
            // The count grows with each consecutive failure, and the stopwatch restarts, so the
            // retry delay is measured from the latest failure.
            var errorCounter = _errorByTimelinePublishKey.TryGetValue(timelinePublishKey, out var data) ? data.Item2 + 1 : 1;
            _errorByTimelinePublishKey[timelinePublishKey] = Tuple.Create(Stopwatch.StartNew(), errorCounter);
            _statusChangedSubject.OnNext(new ReportUpdaterStatusChanged(timelinePublishKey, ex));
        }

        private void ClearReportError(string timelinePublishKey)
        {
            _errorByTimelinePublishKey.Remove(timelinePublishKey);
            // The cleared status is published even when the key had no error recorded.
            _statusChangedSubject.OnNext(new ReportUpdaterStatusChanged(timelinePublishKey, null));
        }

        /// <summary>
        /// The keys are copied to an array first because DeleteReportAsync removes entries from the
        /// dictionary during the loop.
        /// </summary>
        public async Task DeleteAllReportsAsync(CancellationToken cancellationToken)
        {
            await _reportGenerator.BeforeDeleteAllReportsAsync(cancellationToken);
            foreach (var timelinePublishKey in _timelineReportUpdaterByTimelinePublishKey.Keys.ToArray())
            {
                await DeleteReportAsync(timelinePublishKey, cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task DeleteReportAsync(string timelinePublishKey, CancellationToken cancellationToken)
        {
            // An unknown key returns without calling the generator.
            var updater = _timelineReportUpdaterByTimelinePublishKey.GetValueOrDefault(timelinePublishKey);
            if (updater == null)
            {
                return;
            }

            await updater.DeleteReportAndSubscriptionAsync(cancellationToken).ConfigureAwait(false);
            RemoveTimelineReportUpdater(timelinePublishKey);
        }

        private async Task TryCreateNewUpdatersAsync(IReportGenerator reportGenerator, CancellationToken cancellationToken)
        {
            // Any exception is logged and swallowed, so the update pass continues with the
            // updaters that exist. Updaters created before the failure are kept.
            using var _ = Profiler.Task("TryCreateNewUpdatersAsync");
            try
            {
                var newTimelines = _timelineCache.Timelines.Where(t => !_timelineReportUpdaterByTimelinePublishKey.ContainsKey(t.PublishKey) && reportGenerator.IsTimelineValid(t)).ToArray();

                Dictionary<string, TimelineSubscription> timelineSubscriptionByPublishKey = null;
                Dictionary<string, Report> reportByPublishKey = null;
                // With more than 10 new timelines, subscriptions and reports are loaded in two
                // bulk calls instead of two calls per timeline. For example, 11 new timelines need
                // 2 calls instead of 22. A duplicate publish key makes ToDictionary throw, which
                // the catch below logs, and then no updaters are created in that pass.
                if (newTimelines.Length > 10)
                {
                    var subscriptions = await _timelineService.GetSubscriptionsAsync(ReportNames.GetPublicName(reportGenerator),cancellationToken).ConfigureAwait(false);
                    timelineSubscriptionByPublishKey = subscriptions.ToDictionary(ts => ts.TimelinePublishKey);
                    var reports = await reportGenerator.GetReportsAsync(cancellationToken).ConfigureAwait(false);
                    reportByPublishKey = reports.ToDictionary(r => r.TimelinePublishKey);
                }

                foreach (var timeline in newTimelines)
                {
                    TimelineSubscription timelineSubscription;
                    if (timelineSubscriptionByPublishKey == null)
                    {
                        timelineSubscription = await _timelineService.GetSubscriptionAsync(ReportNames.GetPublicName(reportGenerator), timeline.PublishKey, cancellationToken).ConfigureAwait(false);
                    }
                    else
                    {
                        // A key missing from the bulk results gives a null subscription, just like
                        // a per-key lookup that finds nothing.
                        timelineSubscription = timelineSubscriptionByPublishKey.GetValueOrDefault(timeline.PublishKey);
                    }

                    Report report;
                    if (reportByPublishKey == null)
                    {
                        report = await reportGenerator.GetReportAsync(timeline.PublishKey, cancellationToken).ConfigureAwait(false);
                    }
                    else
                    {
                        report = reportByPublishKey.GetValueOrDefault(timeline.PublishKey);
                    }

                    var timelineReportUpdater = new TimelineReportUpdater(_timelineService, _timelineCache, reportGenerator, timeline.TimelineKey, timeline.PublishKey, timelineSubscription, report, cancellationToken);
                    // Any updater already stored under the key is disposed before it is replaced,
                    // so it is not left holding its resources.
                    _timelineReportUpdaterByTimelinePublishKey.GetValueOrDefault(timeline.PublishKey)?.Dispose();
                    _timelineReportUpdaterByTimelinePublishKey[timeline.PublishKey] = timelineReportUpdater;
                    // If the cache's current timestamp differs from the one seen when the
                    // timelines were enumerated, or the timeline is no longer cached, the timeline
                    // changed in between. The new updater is then told about that key.
                    if (!Equals(_timelineCache.Get(timeline.TimelineKey)?.Timestamp, timeline.Timestamp))
                    {
                        timelineReportUpdater.OnTimelineCacheUpdated(timeline.TimelineKey);
                    }
                }
            }
            catch (Exception exception)
            {
                ApplicationLog.WriteError(exception);
            }
        }

        /// <summary>
        /// The delay before a retry grows with the failure count: 1 failure allows an immediate
        /// retry, 2 wait 10 seconds, 3 wait 1 minute, and 4 or more wait 10 minutes. For example,
        /// after 3 failures and 30 seconds elapsed, the updater is still skipped.
        /// </summary>
        private bool IsTimeForRetry(TimeSpan time, int errorCount)
        {
            TimeSpan retryTimeSpan;
            switch (errorCount)
            {
                case 1:
                    retryTimeSpan = TimeSpan.Zero;
                    break;
                case 2:
                    retryTimeSpan = TimeSpan.FromSeconds(10);
                    break;
                case 3:
                    retryTimeSpan = TimeSpan.FromMinutes(1);
                    break;
                default:
                    retryTimeSpan = TimeSpan.FromMinutes(10);
                    break;
            }

            return time >= retryTimeSpan;
        }

        private void OnTimelineCacheUpdated(TimelineCacheUpdated value)
        {
            // The changed timeline key goes to every updater, not only the one matching the key.
            _timelineReportUpdaterByTimelinePublishKey.Values.Each(u => u.OnTimelineCacheUpdated(value.TimelineKey));
        }

        public void Dispose()
        {
            // Unsubscribing first stops cache notifications from reaching updaters while they are
            // being disposed.
            _timelineCacheUpdatedSubscription.Dispose();
            _timelineReportUpdaterByTimelinePublishKey.Values.Each(u => u.Dispose());
            _statusChangedSubject.Dispose();
        }
    }
}
