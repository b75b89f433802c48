/*
 * Reads activity data for reports that are identified by timeline publish keys. Each public method
 * first turns the keys into internal report ids with GetTimelinePublishKeysByReportIdsAsync. It
 * then runs SQL built by _activityDatabaseProvider, passing the ids as numbered ReportId
 * parameters, and maps the report id in each result row back to its publish key. The activity
 * enumeration holds a long-running-query lock for the whole read and streams rows to a callback in
 * batches. The other methods open a plain connection and return intervals, dictionaries or id
 * arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Intervals;
using Oblatix.ManicTime.Shared.Profiling;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;
using Shared.Storage.Sequences;

namespace Shared.Storage.Reporting.ActivityReport.Sql
{
    /// <summary>
    /// Provides methods to read and write data used when generating reports.
    /// </summary>
    public partial class SqlActivityReportDatabase : IActivityReportDatabase
    {
        /// <summary>
        /// Enumerates all activities of given reports in given time interval.
        /// <c>null</c> for from/to time will result enumerating all activities.
        /// </summary>
        public async Task EnumerateActivitiesWithTimelinePublishKeyAsync(
            string[] timelinePublishKeys,
            DateTime? fromTime,
            DateTime? toTime,
            int batchSize,
            Func<IReadOnlyList<ActivityReportActivityWithTimelinePublishKey>, CancellationToken, Task> onBatchReady,
            bool orderAscending,
            CancellationToken cancellationToken)
        {
            // The scopes are disposed in reverse order, so the connection closes before the lock
            // is released. The second profiler scope starts only after the lock has been acquired,
            // so it measures the query work without the wait for the lock.
            using (Profiler.Task(nameof(SqlActivityReportDatabase) + "." + nameof(EnumerateActivitiesWithTimelinePublishKeyAsync)))
            using (await _database.LockForLongRunningQueryAsync(
                TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false))
            using (Profiler.Task(nameof(SqlActivityReportDatabase) + "." + nameof(EnumerateActivitiesWithTimelinePublishKeyAsync) + " " +
                                 "(CommitLockAcquired)"))
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                var timelinePublishKeysByReportId = await GetTimelinePublishKeysByReportIdsAsync(connection,
                    timelinePublishKeys, cancellationToken).ConfigureAwait(false);

                // This method does not batch report ids, so every id goes into one query. Exactly
                // 100 resolved reports are still accepted; 101 or more throw before any SQL runs.
                if (timelinePublishKeysByReportId.Count > 100)
                {
                    throw new ArgumentException("Could not enumerate activities for more than 100 timelines.");
                }

                // When no publish key resolves to a report, the method returns without calling
                // onBatchReady even once.
                if (!timelinePublishKeysByReportId.Any())
                {
                    return;
                }

                // Parameters are named by position, such as ReportId0, ReportId1 and so on. The
                // same names are given to the provider so that the generated SQL refers to them.
                var parameters = timelinePublishKeysByReportId.Keys.Select((r, i) => 
                    DbQueryParameter.Create("ReportId" + i, r)).ToArray();
                var sql = _activityDatabaseProvider.GetActivitiesSql(parameters.Select(p => p.Name), fromTime, toTime,
                    orderAscending);

                // All four bound parameters are always appended, even when the bounds are null.
                // The ?. operators make FromHour and ToHour null when fromTime or toTime is null.
                // The hour values come from the StartHour and EndHour helpers.
                var dbParameters = parameters
                    .AppendItem(DbQueryParameter.Create("FromHour", fromTime?.StartHour().StartDateTime))
                    .AppendItem(DbQueryParameter.Create("ToHour", toTime?.EndHour().EndDateTime))
                    .AppendItem(DbQueryParameter.Create("FromTime", fromTime))
                    .AppendItem(DbQueryParameter.Create("ToTime", toTime))
                    .ToArray();

                // The first column of each row is the report id, and it is used to look up the
                // row's publish key. The dictionary indexer throws if a row carries an id that is
                // not in the map. Each batch is turned into an array and the callback is awaited
                // before the method goes on.
                await connection.EnumerateValuesAsync(
                    sql,
                    dbParameters,
                    batchSize,
                    async (rows, t) => await onBatchReady(rows.Select(r => CreateActivityWithTimelinePublishKey(
                            timelinePublishKeysByReportId[r[0].AsInt32()], r)).ToArray(), t).ConfigureAwait(false),
                    cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Takes the next value of the named sequence inside the caller's transaction and discards
        /// the value. Cancellation is checked first, so a cancelled token throws before the
        /// sequence is touched.
        /// </summary>
        private async Task LockCommonGroupsAsync(IDatabaseTransaction transaction, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await _sequence.GetNextValueAsync(transaction, "GroupReport/CommonGroupLock", 1, 
                false, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Expects each row to hold a report id, a start time and an end time. ToArray reads every
        /// row before returning, so the reader is finished before the caller issues another query
        /// on the same connection.
        /// </summary>
        private Tuple<int, Interval<DateTime>>[] EnumerateFirstLastActivities(
            IDatabaseConnection connection, string firstLastActivitiesSql, DbQueryParameter[] reportIdParameters)
        {
            return connection
                .EnumerateValues(firstLastActivitiesSql, reportIdParameters)
                .Select(r => Tuple.Create(r[0].AsInt32(), new Interval<DateTime>(r[1].AsDateTime(), r[2].AsDateTime())))
                .ToArray();
        }

        /// <summary>
        /// Gets the time frame of the activities for all reports of the specified types in the report set being generated.
        /// </summary>
        /// <returns>Interval with activity start as start and end as end. <c>null</c> if there is no activity on the given timelines.</returns>
        public async Task<Interval<DateTime>> GetFirstLastActiveTimeAsync(
            string[] timelinePublishKeys, CancellationToken cancellationToken)
        {
            using (Profiler.Task(nameof(SqlActivityReportDatabase) + ".GetFirstLastActiveTimes"))
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {

                var timelinePublishKeyByReportId = await GetTimelinePublishKeysByReportIdsAsync(connection,
                    timelinePublishKeys, cancellationToken).ConfigureAwait(false);

                if (!timelinePublishKeyByReportId.Any())
                {
                    return null;
                }

                var intervalByTimelinePublishKey = new Dictionary<string, Interval<DateTime>>();

                // Report ids are split into groups of at most 100, so no query carries more than
                // 100 ReportId parameters. Parameter names restart at ReportId0 in each batch. For
                // example, 250 reports give three queries with 100, 100 and 50 parameters.
                foreach (var reportIdBatch in timelinePublishKeyByReportId.Keys.Batch(100))
                {
                    var parameters = reportIdBatch
                        .Select((r, i) => DbQueryParameter.Create("ReportId" + i, r))
                        .ToArray();

                    // The flag false selects the plain activity query; the computer usage path in
                    // GetFirstLastActiveTimesAsync passes true. Dictionary.Add throws if a publish
                    // key is added twice, so the SQL must return at most one row per report.
                    EnumerateFirstLastActivities(connection, _activityDatabaseProvider.GetFirstLastActivitiesSql(parameters.Select(p => p.Name), false), parameters)
                        .Each(t => intervalByTimelinePublishKey.Add(timelinePublishKeyByReportId[t.Item1], t.Item2));
                }

                // Combines the intervals of all timelines into their union span. For example,
                // [09:00, 12:00] and [08:30, 11:00] give [08:30, 12:00]. The method returns null
                // when reports exist but none of them returned a row.
                return intervalByTimelinePublishKey.Any() ?
                    new Interval<DateTime>(intervalByTimelinePublishKey.Values.Min(x=>x.Start), intervalByTimelinePublishKey.Values.Max(x=>x.End)) 
                    : null;
            }
        }

        /// <summary>
        /// Gets the first/last activity time for all reports for the specified report publish keys.
        /// </summary>
        /// <returns>Interval with first time that activity starts (Start) and last time that activity ends (End)</returns>
        public async Task<Dictionary<string, Interval<DateTime>>> GetFirstLastActiveTimesAsync(
            string[] tagTimelinePublishKeys, string[] computerUsageTimelinePublishKeys,
            string[] tags, bool inverse, 
            CancellationToken cancellationToken)
        {
            using (Profiler.Task(nameof(SqlActivityReportDatabase) + ".GetFirstLastActiveTimes"))
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                // Both key arrays must be non-null, because Any throws on null. When both arrays
                // are empty, an empty dictionary is returned after the connection has been opened.
                if (!tagTimelinePublishKeys.Any() && !computerUsageTimelinePublishKeys.Any())
                {
                    return new Dictionary<string, Interval<DateTime>>();
                }

                var intervalByTimelinePublishKey = new Dictionary<string, Interval<DateTime>>();

                var tagTimelinePublishKeyByReportId = await GetTimelinePublishKeysByReportIdsAsync(connection, tagTimelinePublishKeys, 
                    cancellationToken).ConfigureAwait(false);

                // Common ids of the tags' group lists
                var tagCommonGroupListIds = tags == null || !tags.Any()
                    ? new int[] { }
                    : GetCommonGroupLists(connection, ReportGroupType.Tag, tags)
                        .Select(gl => gl.CommonId).ToArray();

                if (tagTimelinePublishKeyByReportId.Any())
                {
                    // Tag timelines are queried when inverse is set, when tags is null (no tag
                    // filter), or when at least one matching common group list was found. Given
                    // tags that match nothing, or an empty tags array without inverse, skip tag
                    // timelines entirely.
                    if (inverse || tags == null || tagCommonGroupListIds.Any())
                    {
                        using (Profiler.Task("EnumerateFirstLastActivities.Tags"))
                        {
                            foreach (var reportIdBatch in tagTimelinePublishKeyByReportId.Keys.Batch(100))
                            {
                                var parameters = reportIdBatch
                                    .Select((r, i) => DbQueryParameter.Create("ReportId" + i, r))
                                    .ToArray();

                                // The CommonId parameters do not depend on the batch, so they are
                                // the same in every batch. When there are none, the provider gets
                                // null instead of an empty name list. Each query therefore carries
                                // the batch's ReportId parameters plus every CommonId parameter.
                                var commonGroupListIdParameters = tagCommonGroupListIds.Select((id, i) =>
                                        DbQueryParameter.Create("CommonId" + i, id))
                                    .ToArray();

                                EnumerateFirstLastActivities(
                                        connection,
                                        _activityDatabaseProvider.GetFirstLastActivitiesFromTagsSql(
                                            parameters.Select(p => p.Name),
                                            commonGroupListIdParameters.Any() ? commonGroupListIdParameters.Select(p => p.Name) : null,
                                            inverse),
                                        parameters.Concat(commonGroupListIdParameters).ToArray())
                                    .Each(t => intervalByTimelinePublishKey.Add(tagTimelinePublishKeyByReportId[t.Item1], t.Item2));
                            }
                        }
                    }
                }

                // Computer usage keys are resolved separately and merged into the same dictionary
                // as the tag results.
                var cuTimelinePublishKeyByReportId =
                    await GetTimelinePublishKeysByReportIdsAsync(connection, computerUsageTimelinePublishKeys, 
                        cancellationToken).ConfigureAwait(false);

                if (cuTimelinePublishKeyByReportId.Any())
                {
                    using (Profiler.Task("EnumerateFirstLastActivities.ComputerUsage"))
                    {
                        foreach (var reportIdBatch in cuTimelinePublishKeyByReportId.Keys.Batch(100))
                        {
                            var parameters = reportIdBatch
                                .Select((r, i) => DbQueryParameter.Create("ReportId" + i, r))
                                .ToArray();

                            // The flag true selects the computer usage variant of the query. If a
                            // publish key was already added by the tag section, Add throws here.
                            EnumerateFirstLastActivities(connection, _activityDatabaseProvider.GetFirstLastActivitiesSql(parameters.Select(p => p.Name), true), parameters)
                                .Each(t => intervalByTimelinePublishKey.Add(cuTimelinePublishKeyByReportId[t.Item1], t.Item2));
                        }

                    }
                }

                // Only timelines that returned a row have an entry, so callers must handle missing
                // keys.
                return intervalByTimelinePublishKey;
            }
        }

        /// <summary>
        /// Gets all recently used of group lists for given timelines.
        /// </summary>
        public async Task<Dictionary<string, RecentGroupListDbView[]>> GetLatestGroupListsAsync(
            string[] timelinePublishKeys, CancellationToken cancellationToken)
        {
            using (Profiler.Task(nameof(SqlActivityReportDatabase) + ".GetLatestGroupLists"))
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                var timelinePublishKeyByReportId =
                    await GetTimelinePublishKeysByReportIdsAsync(connection, timelinePublishKeys, cancellationToken).ConfigureAwait(false);

                var result = new Dictionary<string, RecentGroupListDbView[]>();

                if (!timelinePublishKeyByReportId.Any())
                {
                    return result;
                }

                // Rows whose second column is null are dropped, so a report with only such rows
                // gets no entry in the result. The report id in column 0 is used both as the
                // grouping key and as the first constructor argument. Each report id falls in
                // exactly one batch, so grouping within a batch collects all of that report's
                // rows.
                foreach (var reportIdBatch in timelinePublishKeyByReportId.Keys.Batch(100))
                {
                    var parameters = reportIdBatch
                        .Select((r, i) => DbQueryParameter.Create("ReportId" + i, r))
                        .ToArray();

                    connection
                        .EnumerateValues(_activityDatabaseProvider.GetLatestGroupListSql(parameters.Select(p => p.Name)), parameters.ToArray())
                        .Where(r => !r[1].IsNull())
                        .Select(r => new
                        {
                            ReportId = r[0].AsInt32(),
                            RecentGroupListDbView = new RecentGroupListDbView(
                                r[0].AsInt32(),
                                r[1].AsInt32(),
                                r[2].AsString(),
                                r[3].AsString(),
                                r[4].AsInt32())
                        })
                        .GroupBy(x => x.ReportId, x => x.RecentGroupListDbView)
                        .Each(g => result.Add(timelinePublishKeyByReportId[g.Key], g.ToArray()));

                }

                return result;
            }
        }

        /// <summary>
        /// Gets all group lists of given timeline that were used to generate any report.
        /// </summary>
        public async Task<int[]> GetUsedGroupListIdsAsync(
            string timelinePublishKey, CancellationToken cancellationToken)
        {
            using (Profiler.Task(nameof(SqlActivityReportDatabase) + "." + nameof(GetUsedGroupListIdsAsync)))
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                // Resolves a single publish key. An unknown key gives an empty array, and no query
                // is run.
                var reportId = await GetReportIdAsync(connection, timelinePublishKey, cancellationToken).ConfigureAwait(false);

                if (!reportId.HasValue)
                {
                    return new int[] { };
                }

                // The query below runs synchronously and takes no token, so this is the last point
                // at which cancellation is observed.
                cancellationToken.ThrowIfCancellationRequested();

                // Null ids in the first column are skipped rather than failing the conversion, so
                // the result holds only real ids.
                return connection.EnumerateValues(_activityDatabaseProvider.GetUsedGroupListIdsSql(), 
                        DbQueryParameter.Create("ReportId", reportId))
                    .Select(row => row[0].AsNullableInt32())
                    .Where(a => a.HasValue)
                    .Select(glId => glId.Value)
                    .ToArray();
            }
        }
    }
}
