/*
 * Reads activities from the activity report tables for one or more timelines, each named by its
 * publish key. The batch readers map publish keys to report ids and query in batches of up to 100
 * report ids, using numbered parameters plus shared time bounds. They filter the rows again to
 * those overlapping the requested range and return arrays keyed by publish key; keys with no
 * report, or no matching activity, do not appear. EnumerateActivitiesAsync instead streams one
 * timeline's activities to a callback in batches, while holding the database's long-running-query
 * lock. The connection, providers and row builders come from other parts of this partial class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Json;
using Oblatix.ManicTime.Shared.Profiling;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;

namespace Shared.Storage.Reporting.ActivityReport.Sql
{
    public partial class SqlActivityReportDatabase : IActivityReportDatabase
    {
        /// <summary>
        /// Returns, for each publish key, that timeline's activities overlapping the range from
        /// fromTime to toTime, and a null bound leaves that side open. With 10:00 to 11:00, an
        /// activity from 09:30 to 10:00 is dropped because its end is not after 10:00, one from
        /// 10:59 to 11:30 is kept, and one from 11:00 to 12:00 is dropped because it starts at
        /// toTime.
        /// </summary>
        public async Task<Dictionary<string, ActivityReportActivity[]>> GetActivitiesAsync(string[] timelinePublishKeys, DateTime? fromTime, DateTime? toTime, CancellationToken cancellationToken)
        {
            using (Profiler.Task("SqlActivityReportDatabase.GetActivities"))
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                // The map goes from report id to publish key. When it is empty no given key has a
                // report, and the empty result is returned without querying activities.
                var timelinePublishKeyByReportId = await GetTimelinePublishKeysByReportIdsAsync(connection, timelinePublishKeys, cancellationToken).ConfigureAwait(false);
                // Each report id falls in only one batch and is grouped once there, so the result
                // gets one Add for each report id that has rows.
                var result = new Dictionary<string, ActivityReportActivity[]>();

                if (!timelinePublishKeyByReportId.Any())
                    return result;

                // Parameters are renumbered from ReportId0 in every batch, because Select's index
                // restarts for each batch.
                foreach (var reportIdBatch in timelinePublishKeyByReportId.Keys.Batch(100))
                {
                    var parameters = reportIdBatch.Select((r, i) => DbQueryParameter.Create("ReportId" + i, r)).ToArray();

                    using (Profiler.Task("GetActivitiesSql"))
                    {
                        // FromHour, ToHour, FromTime and ToTime are bound as null when their bound
                        // is null, and the SQL is built knowing which bounds are present.
                        connection.EnumerateValues(_activityDatabaseProvider.GetActivitiesSql(parameters.Select(p => p.Name), fromTime, toTime), parameters
                                .AppendItem(DbQueryParameter.Create("FromHour", fromTime?.StartHour().StartDateTime))
                                .AppendItem(DbQueryParameter.Create("ToHour", toTime?.EndHour().EndDateTime))
                                .AppendItem(DbQueryParameter.Create("FromTime", fromTime))
                                .AppendItem(DbQueryParameter.Create("ToTime", toTime))
                                .ToArray())

                            .Select(r => new {ReportId = r[0].AsInt32(), Activity = CreateActivity(r)})
                            .Where(r =>
                            {
                                // Rows coming back from the SQL are checked again: a row is kept
                                // only if it starts before toTime and ends after fromTime, so an
                                // activity that only touches a bound is excluded.
                                if (toTime != null && r.Activity.StartTime.DateTime >= toTime.Value)
                                {
                                    return false;
                                }
                                if (fromTime != null)
                                {
                                    return r.Activity.EndTime.DateTime > fromTime.Value;
                                }
                                return true;
                            })
                            .GroupBy(x => x.ReportId).Each(g => {result.Add(timelinePublishKeyByReportId[g.Key], g.Select(x => x.Activity).ToArray());});
                    }
                }

                return result;
            }
        }
        
        public async Task<ActivityReportActivity[]> GetLastCreatedActivitiesAsync(string timelinePublishKey, int count, CancellationToken cancellationToken)
        {
            using (Profiler.Task("SqlActivityReportDatabase.GetLastCreatedActivities"))
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                var reportId = await GetReportIdAsync(connection, timelinePublishKey, cancellationToken).ConfigureAwait(false);
                var result = new List<ActivityReportActivity>();

                // The report id lookup always runs, so an unknown key costs one query but never
                // reaches the activity query.
                if (reportId == null)
                {
                    return Array.Empty<ActivityReportActivity>();
                }
                
                using (Profiler.Task("GetLastCreatedActivitiesSql"))
                {
                    connection.EnumerateValues(_activityDatabaseProvider.GetLastCreatedActivitiesSql(), new []
                        {
                            DbQueryParameter.Create("ReportId", reportId),
                            DbQueryParameter.Create("ActivityCount", count),
                        }).Select(CreateActivity).Each(activity => result.Add(activity));
                }

                return result.ToArray();
            }
        }

        /// <summary>
        /// Follows the same flow, batching and overlap filter as GetActivitiesAsync, but reads with
        /// GetActivityTimesSql and builds rows with CreateActivityTime.
        /// </summary>
        public async Task<Dictionary<string, ActivityReportActivityTime[]>> GetActivityTimesAsync(string[] timelinePublishKeys, DateTime? fromTime, DateTime? toTime, CancellationToken cancellationToken)
        {
            using (Profiler.Task("SqlActivityReportDatabase.GetActivities"))
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                var timelinePublishKeyByReportId = await GetTimelinePublishKeysByReportIdsAsync(connection, timelinePublishKeys, cancellationToken).ConfigureAwait(false);
                var result = new Dictionary<string, ActivityReportActivityTime[]>();

                if (!timelinePublishKeyByReportId.Any())
                    return result;

                foreach (var reportIdBatch in timelinePublishKeyByReportId.Keys.Batch(100))
                {
                    var parameters = reportIdBatch.Select((r, i) => DbQueryParameter.Create("ReportId" + i, r)).ToArray();

                    using (Profiler.Task("GetActivitiesSql"))
                    {
                        connection.EnumerateValues(_activityDatabaseProvider.GetActivityTimesSql(parameters.Select(p => p.Name), fromTime, toTime), parameters
                                .AppendItem(DbQueryParameter.Create("FromHour", fromTime?.StartHour().StartDateTime))
                                .AppendItem(DbQueryParameter.Create("ToHour", toTime?.EndHour().EndDateTime))
                                .AppendItem(DbQueryParameter.Create("FromTime", fromTime))
                                .AppendItem(DbQueryParameter.Create("ToTime", toTime))
                                .ToArray())

                            .Select(r => new { ReportId = r[0].AsInt32(), Activity = CreateActivityTime(r) })
                            .Where(r =>
                            {
                                // The same half-open rule applies: a row starting at toTime or
                                // ending at fromTime is dropped.
                                if (toTime != null && r.Activity.StartTime.DateTime >= toTime.Value)
                                {
                                    return false;
                                }
                                if (fromTime != null)
                                {
                                    return r.Activity.EndTime.DateTime > fromTime.Value;
                                }
                                return true;
                            })
                            .GroupBy(x => x.ReportId).Each(g => { result.Add(timelinePublishKeyByReportId[g.Key], g.Select(x => x.Activity).ToArray()); });
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Both bounds are required, so the hour and time parameters are never null. Rows are
        /// compared on ActiveTimeActivity's plain DateTime start and end.
        /// </summary>
        public async Task<Dictionary<string, ActiveTimeActivity[]>> GetActiveTimeActivitiesAsync(string[] timelinePublishKeys, DateTime fromTime, DateTime toTime, CancellationToken cancellationToken)
        {
            using (Profiler.Task("SqlActivityReportDatabase.GetActiveTimeActivities"))
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                var timelinePublishKeyByReportId = await GetTimelinePublishKeysByReportIdsAsync(connection, timelinePublishKeys, cancellationToken).ConfigureAwait(false);
                var result = new Dictionary<string, ActiveTimeActivity[]>();

                if (!timelinePublishKeyByReportId.Any())
                    return result;

                foreach (var reportIdBatch in timelinePublishKeyByReportId.Keys.Batch(100))
                {
                    var parameters = reportIdBatch.Select((r, i) => DbQueryParameter.Create("ReportId" + i, r)).ToArray();

                    using (Profiler.Task("GetActiveTimeActivitiesSql"))
                    {
                        // The filter keeps rows with StartTime before toTime and EndTime after
                        // fromTime. For 10:00 to 11:00, an activity from 10:30 to 10:45 is kept
                        // and one ending at 10:00 is not.
                        connection.EnumerateValues(
                                    _activityDatabaseProvider.GetActiveTimeActivitiesSql(parameters.Select(p => p.Name), fromTime, toTime),
                                    parameters
                                    .AppendItem(DbQueryParameter.Create("FromHour", fromTime.StartHour().StartDateTime))
                                    .AppendItem(DbQueryParameter.Create("ToHour", toTime.EndHour().EndDateTime))
                                    .AppendItem(DbQueryParameter.Create("FromTime", fromTime))
                                    .AppendItem(DbQueryParameter.Create("ToTime", toTime))
                                .ToArray())

                            .Select(r => new { ReportId = r[0].AsInt32(), Activity = CreateActiveTimeActivity(r) })
                            .Where(r => r.Activity.StartTime < toTime && r.Activity.EndTime > fromTime)
                            .GroupBy(x => x.ReportId).Each(g => { result.Add(timelinePublishKeyByReportId[g.Key], g.Select(x => x.Activity).ToArray()); });
                    }
                }

                return result;
            }
        }
        
        /// <summary>
        /// Streams one timeline's activities to onBatchReady in the order set by orderAscending,
        /// and an unknown key returns without calling it. Each batch is filtered by the overlap
        /// rule before the callback, so a callback can get fewer rows than batchSize, or none.
        /// </summary>
        public async Task EnumerateActivitiesAsync(string timelinePublishKey, DateTime? fromTime, DateTime? toTime, int batchSize, Func<IReadOnlyList<ActivityReportActivity>, CancellationToken, Task> onBatchReady, bool orderAscending, CancellationToken cancellationToken)
        {
            // The lock is taken, with 10 seconds passed, before the connection opens. Because the
            // using blocks end only after the awaited enumeration, the lock is held until every
            // callback has finished.
            using (Profiler.Task("SqlActivityReportDatabase.EnumerateActivitiesAsync"))
            using (await _database.LockForLongRunningQueryAsync(TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false))
            using(Profiler.Task("SqlActivityReportDatabase.EnumerateActivitiesAsync (CommitLockAcquired)"))
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                var reportId = await GetReportIdAsync(connection, timelinePublishKey, cancellationToken).ConfigureAwait(false);

                if (reportId == null)
                {
                    return;
                }

                // The single report id is bound as ReportId with no number suffix, unlike the
                // batched readers' ReportId0, ReportId1 names.
                var sharedParameters = new[] { DbQueryParameter.Create("ReportId", reportId) };

                var sql = _activityDatabaseProvider.GetActivitiesSql(sharedParameters.Select(p => p.Name), fromTime, toTime, orderAscending);
                var parameters = sharedParameters
                    .AppendItem(DbQueryParameter.Create("FromHour", fromTime?.StartHour().StartDateTime))
                    .AppendItem(DbQueryParameter.Create("ToHour", toTime?.EndHour().EndDateTime))
                    .AppendItem(DbQueryParameter.Create("FromTime", fromTime))
                    .AppendItem(DbQueryParameter.Create("ToTime", toTime))
                    .ToArray();

                // The callback is awaited inside the batch delegate and receives the token that
                // EnumerateValuesAsync passes to that delegate.
                await connection.EnumerateValuesAsync(sql, parameters, batchSize,
                    async (batch, ct) =>
                        await onBatchReady(
                            batch.Select(CreateActivity)
                                .Where(r =>
                                {
                                    // toTime excludes rows starting at or after it, and fromTime
                                    // requires rows to end after it.
                                    if (toTime != null && r.StartTime.DateTime >= toTime.Value)
                                    {
                                        return false;
                                    }

                                    if (fromTime != null)
                                    {
                                        return r.EndTime.DateTime > fromTime.Value;
                                    }

                                    return true;
                                }).ToArray(),
                            ct).ConfigureAwait(false), cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
