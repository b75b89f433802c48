/*
 * Keeps the stored environment report in step with the environments held by the timeline
 * environment cache. UpdateAsync compares the cache against a local copy of the stored rows, keyed
 * by environment id, and sends only the inserts, rewrites and deletes as one
 * EnvironmentReportUpdate together with the last known report timestamp. The local copy and
 * timestamp are reloaded from the database when no timestamp is held or more than a minute has
 * passed since the last reload. On a failed write both are dropped, so the next call starts again
 * from what the database holds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Profiling;
using Shared.Storage.Timelines.Diagnostics;
using Shared.Storage.Timelines.Diagnostics.Caching;

namespace Shared.Storage.Reporting.EnvironmentReporting
{
    /// <summary>Brings the environment report in line with the environments of the timeline environment cache.</summary>
    public class EnvironmentReportUpdater
    {
        private readonly IEnvironmentReportDatabase _environmentReportDatabase;
        private readonly TimelineEnvironmentCache _timelineEnvironmentCache;
        /// <summary>
        /// Timestamp of the stored report as last read or written; null means unknown or no report
        /// and forces a reload on the next update.
        /// </summary>
        private RandomSequence _reportTimestamp;
        /// <summary>
        /// The report's environment rows as stored, keyed by environment id; the cache is compared
        /// against it to build each update.
        /// </summary>
        private Dictionary<string, ReportEnvironment> _reportEnvironmentCache;
        /// <summary>
        /// Measures the time since the last reload from the database.
        /// </summary>
        private readonly Stopwatch _reportRefreshStopwatch;

        public EnvironmentReportUpdater(
            IEnvironmentReportDatabase environmentReportDatabase,
            TimelineEnvironmentCache timelineEnvironmentCache)
        {
            _environmentReportDatabase = environmentReportDatabase;
            _timelineEnvironmentCache = timelineEnvironmentCache;
            _reportEnvironmentCache = new Dictionary<string, ReportEnvironment>();
            _reportRefreshStopwatch = Stopwatch.StartNew();
        }

        public async Task UpdateAsync(CancellationToken cancellationToken)
        {
            using (Profiler.Task("EnvironmentReportUpdater.Update"))
            {
                var currentEnvironments = _timelineEnvironmentCache.TimelineEnvironments;
                // Skipped within a minute of the last reload, so rows changed in the database by
                // anything else can go unseen for up to a minute.
                if (_reportTimestamp == null || _reportRefreshStopwatch.Elapsed > TimeSpan.FromMinutes(1))
                {
                    await RefreshReportTimestampFromDbAsync(cancellationToken).ConfigureAwait(false);
                }

                // Returns with nothing sent when a report exists, the counts match and every
                // cached environment finds a stored row with an equal timestamp; for example three
                // cached and three stored rows with equal timestamps return here, while a new,
                // removed or restamped environment falls through.
                if (_reportTimestamp != null && currentEnvironments.Length == _reportEnvironmentCache.Count && currentEnvironments.All(e => Equals(e.Timestamp, _reportEnvironmentCache.GetValueOrDefault(e.Environment.EnvironmentId)?.Timestamp)))
                {
                    return;
                }

                // Environments whose id has no stored row are inserted.
                var createEnvironments = currentEnvironments.Where(e => !_reportEnvironmentCache.ContainsKey(e.Environment.EnvironmentId)).Select(CreateReportEnvironment).ToArray();
                // Environments with a stored row whose timestamp differs are rewritten in full
                // from the cache.
                var updateEnvironments = currentEnvironments.Select(e => new { Environment = e, ReportEnvironment = _reportEnvironmentCache.GetValueOrDefault(e.Environment.EnvironmentId) })
                    .Where(x => x.ReportEnvironment != null && !Equals(x.ReportEnvironment.Timestamp, x.Environment.Timestamp)).Select(x => CreateReportEnvironment(x.Environment))
                    .ToArray();
                // Stored ids that no cached environment has any more are deleted; the cache is
                // scanned once per stored row.
                var deleteEnvironments = _reportEnvironmentCache.Values.Where(e1 => currentEnvironments.All(e2 => e2.Environment.EnvironmentId != e1.EnvironmentId)).Select(e => e.EnvironmentId).ToArray();

                var update = new EnvironmentReportUpdate(
                    _reportTimestamp,
                    createEnvironments,
                    updateEnvironments,
                    deleteEnvironments);

                try
                {
                    // The database returns the new report timestamp, and the local copy is then
                    // rebuilt from the cache as a whole rather than patched, since the stored rows
                    // now match it.
                    _reportTimestamp = await _environmentReportDatabase.UpdateReportAsync(update, cancellationToken).ConfigureAwait(false);
                    _reportEnvironmentCache = currentEnvironments.Select(CreateReportEnvironment).ToDictionary(e => e.EnvironmentId);
                }
                catch (Exception)
                {
                    // On any failure, cancellation included, both are reset so the next update
                    // reloads the timestamp and, if a report exists, every stored row; the
                    // exception is then rethrown to the caller.
                    _reportTimestamp = null;
                    _reportEnvironmentCache = new Dictionary<string, ReportEnvironment>();

                    throw;
                }
            }
        }

        /// <summary>
        /// Removes the stored report only if the database has one, using the timestamp read just
        /// now rather than the held one; local state is cleared only after the delete succeeds.
        /// </summary>
        public async Task DeleteAsync(CancellationToken cancellationToken)
        {
            using (Profiler.Task("EnvironmentReportUpdater.Delete"))
            {
                var timestamp = await _environmentReportDatabase.GetReportTimestampAsync(cancellationToken).ConfigureAwait(false);
                if (timestamp == null)
                {
                    return;
                }

                await _environmentReportDatabase.DeleteReportAsync(timestamp, cancellationToken).ConfigureAwait(false);
                _reportTimestamp = null;
                _reportEnvironmentCache = new Dictionary<string, ReportEnvironment>();
            }
        }

        /// <summary>
        /// Only the timestamp is dropped; the next update reads it again and, when the stored one
        /// is not null, reloads the rows as well.
        /// </summary>
        public void ClearCache()
        {
            _reportTimestamp = null;
        }

        /// <summary>
        /// Reloads the rows only when the stored timestamp differs from the held one, so an
        /// unchanged report costs a single timestamp read; a null stored timestamp means no report
        /// and leaves an empty copy.
        /// </summary>
        private async Task RefreshReportTimestampFromDbAsync(CancellationToken cancellationToken)
        {
            var dbTimestamp = await _environmentReportDatabase.GetReportTimestampAsync(cancellationToken).ConfigureAwait(false);
            if (!Equals(dbTimestamp, _reportTimestamp))
            {
                _reportTimestamp = dbTimestamp;
                _reportEnvironmentCache = _reportTimestamp == null
                    ? new Dictionary<string, ReportEnvironment>()
                    : (await _environmentReportDatabase.GetEnvironmentsAsync(cancellationToken).ConfigureAwait(false)).ToDictionary(e => e.EnvironmentId);
            }

            // Restarted even when nothing changed, which opens the next one-minute window.
            _reportRefreshStopwatch.Restart();
        }

        /// <summary>
        /// Maps a cache entry to a report row; the report's Other values start empty.
        /// </summary>
        private ReportEnvironment CreateReportEnvironment(TimelineEnvironment environment)
        {
            return new ReportEnvironment
            {
                EnvironmentId = environment.Environment.EnvironmentId,
                DeviceName = environment.Environment.DeviceName,
                DeviceDisplayName = environment.DeviceDisplayName,
                UpdatedUtcTime = environment.UpdatedUtcTime,
                Timestamp = environment.Timestamp,
                Other = new Dictionary<string, string>(),
            };
        }
    }
}
