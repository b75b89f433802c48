/*
 * Implements the SQL-backed activity report store on a single database resolved from the activity
 * provider's connection info. The constructor also builds the entity, environment, user, team and
 * category report databases on that same database and report name. Reads open a connection,
 * resolve a report id from the timeline publish key, and fetch activities in batches of 100 ids.
 * Writes (UpdateAsync, DeleteBeforeMinTimeAsync) run every step in one transaction and commit only
 * at the end. CollectGarbageAsync removes data of reports marked for deletion and, at most once a
 * day per instance, prunes common groups and group lists under a lock. The timestamp of that daily
 * pass is the only field changed after construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Profiling;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;
using Shared.Storage.DocumentDb;
using Shared.Storage.Multitenancy;
using Shared.Storage.Reporting.CategoryReporting.Sql;
using Shared.Storage.Reporting.CommonQueries;
using Shared.Storage.Reporting.EnvironmentReporting.Sql;
using Shared.Storage.Reporting.Sql;
using Shared.Storage.Reporting.TeamReporting.Sql;
using Shared.Storage.Reporting.UserReporting.Sql;
using Shared.Storage.Sequences;

namespace Shared.Storage.Reporting.ActivityReport.Sql
{
    public partial class SqlActivityReportDatabase : IActivityReportDatabase
    {
        /// <summary>
        /// Used in the code below only to resolve _database and to supply the server-info query.
        /// </summary>
        private readonly ISqlDatabaseProvider _databaseProvider;
        private readonly ISqlActivityReportDatabaseProvider _activityDatabaseProvider;
        private readonly ISqlEntityReportDatabaseProvider _entityDatabaseProvider;
        private readonly TenantAccessor _tenantAccessor;
        private readonly ISqlSequence _sequence;
        private readonly SqlReportingDatabase _reportingDatabase;
        private readonly SqlEntityReportCache _entityReportCache;
        private readonly SqlActivityReportCache _activityReportCache;
        private readonly CommonReportingQueries _commonReportingQueries;
        /// <summary>
        /// Holds default(DateTime) until the first daily pass, so the first CollectGarbageAsync
        /// call on a new instance always runs the common-group and group-list pruning.
        /// </summary>
        private DateTime _lastCommonGroupGarbageCollectionTime;

        /// <summary>
        /// Read from the accessor on each access rather than cached, so it reflects whatever tenant
        /// the accessor holds at that moment.
        /// </summary>
        private Tenant Tenant => _tenantAccessor.Tenant;

        /// <summary>
        /// Assigned once in the constructor; every connection and transaction opened below comes
        /// from it, and the same instance is passed to each sub-database.
        /// </summary>
        private readonly ISqlDatabase _database;

        public IEntityReportDatabase EntityReportDatabase { get; }

        public Reporting.EnvironmentReporting.IEnvironmentReportDatabase EnvironmentReportDatabase { get; }

        public Reporting.UserReporting.IUserReportDatabase UserReportDatabase { get; }

        public Reporting.TeamReporting.ITeamReportDatabase TeamReportDatabase { get; }

        public CategoryReporting.ICategoryReportDatabase CategoryReportDatabase { get; }

        public ISqlActivityReportDatabaseProvider SqlDatabaseProvider => _activityDatabaseProvider;

        public SqlActivityReportDatabase(
            ISqlDatabaseProvider databaseProvider,
            ISqlActivityReportDatabaseProvider activityDatabaseProvider,
            ISqlEntityReportDatabaseProvider entityDatabaseProvider,
            ISqlEnvironmentReportDatabaseProvider environmentReportDatabaseProvider,
            ISqlUserReportDatabaseProvider userReportDatabaseProvider,
            ISqlTeamReportDatabaseProvider teamReportDatabaseProvider,
            ISqlCategoryReportDatabaseProvider categoryReportDatabaseProvider,
            ISqlSequence sequence,
            SqlReportingDatabase reportingDatabase,
            SqlDocumentDatabase documentDatabase,
            SqlEntityReportCache entityReportCache,
            SqlActivityReportCache activityReportCache,
            CommonReportingQueries commonReportingQueries,
            TenantAccessor tenantAccessor,
            IObserver<ReportDeleted> reportDeletedObserver)
        {
            _databaseProvider = databaseProvider;
            _activityDatabaseProvider = activityDatabaseProvider;
            _entityDatabaseProvider = entityDatabaseProvider;
            _sequence = sequence;
            _reportingDatabase = reportingDatabase;
            _entityReportCache = entityReportCache;
            _activityReportCache = activityReportCache;
            _commonReportingQueries = commonReportingQueries;
            _tenantAccessor = tenantAccessor;

            // Resolved from the activity provider's connection info, so activity, entity,
            // environment, user, team and category data all live in this one database.
            _database = databaseProvider.GetDatabase(activityDatabaseProvider.ConnectionInfo);

            // Of the sub-databases, only this one gets the reporting database, the entity cache
            // and the deletion observer; CollectGarbageAsync casts it back to
            // SqlEntityReportDatabase, which holds because it is only assigned here.
            EntityReportDatabase = new SqlEntityReportDatabase(ReportName, _database, _reportingDatabase,
                entityDatabaseProvider, entityReportCache, reportDeletedObserver);
            EnvironmentReportDatabase = new SqlEnvironmentReportDatabase(ReportName,
                _database, environmentReportDatabaseProvider, documentDatabase);
            UserReportDatabase = new SqlUserReportDatabase(ReportName, _database,
                userReportDatabaseProvider, documentDatabase);
            TeamReportDatabase = new SqlTeamReportDatabase(ReportName, _database,
                teamReportDatabaseProvider, documentDatabase);
            CategoryReportDatabase = new SqlCategoryReportDatabase(ReportName,
                _database, categoryReportDatabaseProvider, documentDatabase);
        }

        /// <summary>
        /// Runs the provider's server-info query and returns its scalar; the `as string` cast
        /// yields null when the value is not a string, for example a database null.
        /// </summary>
        public async Task<string> GetServerInfoAsync(CancellationToken cancellationToken)
        {
            using (Profiler.Task("SqlActivityReportDatabase.GetServerInfo"))
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                return await connection.ExecuteScalarAsync(_databaseProvider.GetServerInfoSql(), cancellationToken)
                        .ConfigureAwait(false) as string;
            }
        }

        /// <summary>
        /// Returns null when the reporting database finds no report for the key, through the
        /// null-conditional on the result.
        /// </summary>
        public async Task<Report> GetReportAsync(string timelinePublishKey, CancellationToken cancellationToken)
        {
            using (Profiler.Task("SqlActivityReportDatabase.GetReport"))
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                var sqlReport = await _reportingDatabase.GetReportAsync(connection, ReportName, timelinePublishKey, cancellationToken)
                    .ConfigureAwait(false);
                return sqlReport?.Report;
            }
        }

        /// <summary>
        /// Prunes activities, hourly activity rows and group times older than minTime, then
        /// rewrites the report row, all in one transaction. With a null minTime nothing is deleted,
        /// but the report row is still updated with a null minTime and the current UTC time.
        /// </summary>
        public async Task<Report> DeleteBeforeMinTimeAsync(Report report, DateTime? minTime, CancellationToken cancellationToken)
        {
            using (Profiler.Task("SqlActivityReportDatabase.DeleteBeforeMinTime"))
            using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                // The three delete helpers each check the token before running, so cancellation
                // can stop the sequence between helpers but not inside one.
                if (minTime != null)
                {
                    await DeleteActivitiesBeforeMinTimeAsync(transaction, minTime.Value, cancellationToken).ConfigureAwait(false);
                    await DeleteActivitiesByHourBeforeMinTimeAsync(transaction, minTime.Value, cancellationToken).ConfigureAwait(false);
                    await DeleteGroupTimesBeforeMinTimeAsync(transaction, minTime.Value, cancellationToken).ConfigureAwait(false);
                }

                // Keeps the report's subscription and timeline fields and writes the new minTime
                // and the current UTC time, so the stored report records the cutoff that was
                // applied.
                var sqlReport = await _reportingDatabase.UpdateReportAsync(transaction, report.SubscriptionPosition, DateTime.UtcNow, report.SubscriptionKey, report.ReportName, report.TimelinePublishKey,
                    report.TimelineKey, report.Timestamp, minTime, true, cancellationToken).ConfigureAwait(false);

                // Commit follows the report update; if any earlier step throws, control leaves the
                // using block before Commit and nothing is committed.
                transaction.Commit();

                return sqlReport.Report;
            }
        }

        /// <summary>
        /// The token is checked once up front; both statements then run with
        /// CancellationToken.None, so once started they complete together instead of stopping
        /// between the shorten and the delete.
        /// </summary>
        private async Task DeleteActivitiesBeforeMinTimeAsync(IDatabaseTransaction transaction, DateTime minTime, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // If it is shortened, set the start time to the min time.
            await transaction.ExecuteNonQueryAsync(_activityDatabaseProvider.UpdateActivityWhereStartTimeBeforeMinTimeSql(),
                CreateMinTimeParameters(minTime, false).ToArray(), CancellationToken.None).ConfigureAwait(false);

            // If it is deleted, delete it
            await transaction.ExecuteNonQueryAsync(_activityDatabaseProvider.DeleteActivityWhereEndTimeBeforeMinTimeSql(),
                CreateMinTimeParameters(minTime, false).ToArray(), CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// Removes hourly activity rows whose end is before minTime; unlike the activity table
        /// there is no shortening step for rows that span the cutoff.
        /// </summary>
        private async Task DeleteActivitiesByHourBeforeMinTimeAsync(IDatabaseTransaction transaction, DateTime minTime, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            await transaction.ExecuteNonQueryAsync(_activityDatabaseProvider.DeleteActivityByHourWhereEndTimeBeforeMinTimeSql(),
                CreateMinTimeParameters(minTime, false).ToArray(), CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// For each group type in _groupTimeReportGroupTypes, runs four statements in order: update
        /// the year rows, delete year rows, delete day rows, then delete year rows whose total
        /// seconds are zero. That last step must follow the update so it sees the reduced totals.
        /// </summary>
        private async Task DeleteGroupTimesBeforeMinTimeAsync(IDatabaseTransaction transaction, DateTime minTime, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            foreach (var type in _groupTimeReportGroupTypes)
            {
                // Year statements receive minTimeYear as well as minTime; for minTime 2023-05-10
                // the year value is 2023-01-01.
                await transaction.ExecuteNonQueryAsync(_activityDatabaseProvider.UpdateReportGroupTypeByYearBeforeMinTimeSql((byte)type),
                    CreateMinTimeParameters(minTime, true).ToArray(), CancellationToken.None).ConfigureAwait(false);

                await transaction.ExecuteNonQueryAsync(_activityDatabaseProvider.DeleteGroupTimesByYearBeforeMinTimeSql((byte)type),
                    CreateMinTimeParameters(minTime, true).ToArray(), CancellationToken.None).ConfigureAwait(false);

                // Day rows only need the exact cutoff, so the year parameter is omitted here.
                await transaction.ExecuteNonQueryAsync(_activityDatabaseProvider.DeleteGroupTimesByDayBeforeMinTimeSql((byte)type),
                    CreateMinTimeParameters(minTime, false).ToArray(), CancellationToken.None).ConfigureAwait(false);

                // Takes no parameters; it clears any zeroed year row for this type, not only rows
                // touched by the cutoff.
                await transaction.ExecuteNonQueryAsync(_activityDatabaseProvider.DeleteGroupTimesByYearWhereTotalSecondsZeroSql((byte)type),
                    CancellationToken.None).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Lazy iterator that yields "minTime" and, when includeYear is set, "minTimeYear" as
        /// January 1 of minTime's year. Each call produces new parameter objects, and the callers
        /// materialize them with ToArray.
        /// </summary>
        private IEnumerable<DbQueryParameter> CreateMinTimeParameters(DateTime minTime, bool includeYear)
        {
            yield return DbQueryParameter.Create("minTime", minTime);

            if (includeYear)
            {
                yield return DbQueryParameter.Create("minTimeYear", new DateTime(minTime.Year, 1, 1));
            }
        }

        /// <summary>
        /// Applies a report update in one transaction. Common group and list ids are resolved
        /// first, then the report row, activities, group times, group-list times and hourly deltas
        /// are written, and the whole update is committed once at the end.
        /// </summary>
        public async Task<Report> UpdateAsync(ActivityReportUpdate update, CancellationToken cancellationToken)
        {
            using (Profiler.Task("SqlActivityReportDatabase.Update"))
            using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                // Common group and list work is done only when group times or group-list times are
                // being maintained; otherwise the update goes straight to the report helper.
                if (update.UpdateGroupTimes || update.UpdateGroupListTimes)
                {
                    // The common-group lock is taken only when the update creates, updates or
                    // deletes groups or group lists; UpdateCommonGroupsAsync and
                    // UpdateCommonGroupListsAsync still run when none of these are present.
                    if (update.ReportUpdate.CreateGroups.Any() ||
                        update.ReportUpdate.UpdateGroups.Any() ||
                        update.ReportUpdate.DeleteGroupIds.Any() ||
                        update.ReportUpdate.CreateGroupLists.Any() ||
                        update.ReportUpdate.UpdateGroupLists.Any() ||
                        update.ReportUpdate.DeleteGroupListIds.Any())
                    {
                        await LockCommonGroupsAsync(transaction, cancellationToken).ConfigureAwait(false);
                    }

                    // Group ids are resolved and applied to the update before group-list ids, and
                    // both before the report helper runs, so later steps see the common ids.
                    var commonGroupIds = await UpdateCommonGroupsAsync(transaction, update.ReportUpdate, cancellationToken)
                            .ConfigureAwait(false);

                    UpdateGroupCommonIds(transaction, update, update.CommonReportGroupTypes, commonGroupIds, cancellationToken);

                    var commonGroupListIds = await UpdateCommonGroupListsAsync(transaction, update.ReportUpdate, cancellationToken)
                            .ConfigureAwait(false);

                    UpdateGroupListCommonIds(transaction, update, update.CommonReportGroupTypes, commonGroupListIds, cancellationToken);
                }

                var reportHelper = new SqlReportDatabaseHelper(transaction, _reportingDatabase, _entityDatabaseProvider,
                    ReportName, update.ReportUpdate, _entityReportCache);

                // Produces the SqlReport whose ReportId keys every following step, so it must run
                // before activity and time updates.
                var sqlReport = await reportHelper.UpdateAsync(cancellationToken).ConfigureAwait(false);

                await UpdateActivitiesAsync(transaction, sqlReport.ReportId, update, cancellationToken).ConfigureAwait(false);

                // Group times are moved and then updated, in that order, only when the update asks
                // for group times.
                if (update.UpdateGroupTimes)
                {
                    await MoveGroupTimesAsync(transaction, sqlReport.ReportId, update, cancellationToken).ConfigureAwait(false);
                    await UpdateGroupTimesAsync(transaction, sqlReport.ReportId, update, cancellationToken).ConfigureAwait(false);
                }

                if (update.UpdateGroupListTimes)
                {
                    await MoveGroupListTimesAsync(transaction, sqlReport.ReportId, update, cancellationToken).ConfigureAwait(false);
                    await UpdateGroupListTimesAsync(transaction, sqlReport.ReportId, update, cancellationToken).ConfigureAwait(false);
                }

                // Hourly activity deltas are applied on every update, regardless of the two group
                // flags.
                await UpdateActivityTimesByHourAsync(transaction, sqlReport.ReportId, update.ActivityTimeTableDeltas, cancellationToken).ConfigureAwait(false);

                transaction.Commit();

                return sqlReport.Report;
            }
        }

        /// <summary>
        /// Reports marked for deletion are read on a short-lived connection that is closed before
        /// any garbage is collected. Each report is then processed in turn: entity garbage,
        /// activity garbage and time garbage are collected, and the report row is deleted in its
        /// own transaction.
        /// </summary>
        public async Task CollectGarbageAsync(ReportGroupType[] reportGroupTypes, CancellationToken cancellationToken)
        {
            using (Profiler.Task("SqlActivityReportDatabase.CollectGarbage"))
            {
                cancellationToken.ThrowIfCancellationRequested();

                SqlReport[] reports;

                using (var connection = await _database.OpenConnectionAsync(cancellationToken))
                {
                    reports = await _reportingDatabase.GetReportsMarkedForDeletionAsync(connection, ReportName, cancellationToken)
                        .ConfigureAwait(false);
                }

                foreach (var report in reports)
                {
                    await ((SqlEntityReportDatabase)EntityReportDatabase).CollectGarbageAsync(report.ReportId, cancellationToken).ConfigureAwait(false);

                    await CollectGarbageAsync(report.ReportId, _activityDatabaseProvider.CollectActivityGarbageSql(),
                        cancellationToken).ConfigureAwait(false);

                    // Time garbage runs once per time-table rule and group type pair; with 2 rules
                    // and 3 passed types, 6 statements run for each report.
                    foreach (var timeTableRule in ActivityReportTimeTableRules.All)
                    {
                        foreach (var reportGroupType in reportGroupTypes)
                        {
                            await CollectGarbageAsync(report.ReportId,
                                _activityDatabaseProvider.CollectTimeGarbageSql(timeTableRule,
                                    (byte)reportGroupType), cancellationToken).ConfigureAwait(false);
                        }
                    }
                    // The report row is deleted only after all of its data has been collected, in
                    // a separate transaction, so a failure earlier leaves the row marked and it is
                    // picked up again on the next call.
                    using (var transaction = await _database.StartTransactionAsync(cancellationToken))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        await _reportingDatabase.DeleteReportAsync(transaction, ReportName, report.Report.TimelinePublishKey,
                            report.Report.Timestamp, cancellationToken).ConfigureAwait(false);

                        transaction.Commit();
                    }
                }

                // The timestamp is set before the pruning runs, so a pass that throws or is
                // cancelled is not retried until a day later on this instance.
                if (Clock.DateTimeUtcNow() - _lastCommonGroupGarbageCollectionTime > TimeSpan.FromDays(1))
                {
                    _lastCommonGroupGarbageCollectionTime = Clock.DateTimeUtcNow();

                    // Collect group garbage
                    cancellationToken.ThrowIfCancellationRequested();

                    using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
                    {
                        // Takes the same common-group lock that UpdateAsync takes before it
                        // changes groups, so pruning and group edits do not overlap inside
                        // transactions.
                        await LockCommonGroupsAsync(transaction, cancellationToken).ConfigureAwait(false);

                        cancellationToken.ThrowIfCancellationRequested();

                        var count =
                            await transaction.ExecuteNonQueryAsync(_activityDatabaseProvider.CollectCommonGroupGarbageSql(),
                                cancellationToken).ConfigureAwait(false);

                        // Commits only when rows were removed; with a count of 0 the transaction
                        // is disposed without a commit.
                        if (count > 0)
                        {
                            transaction.Commit();
                        }
                    }
                    cancellationToken.ThrowIfCancellationRequested();

                    // Group lists are pruned in a second transaction that takes the lock again, so
                    // a group-list failure does not undo the committed group pruning.
                    using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
                    {
                        await LockCommonGroupsAsync(transaction, cancellationToken).ConfigureAwait(false);

                        cancellationToken.ThrowIfCancellationRequested();

                        var count =
                            await transaction.ExecuteNonQueryAsync(_activityDatabaseProvider.CollectCommonGroupListGarbageSql(),
                                cancellationToken).ConfigureAwait(false);

                        if (count > 0)
                        {
                            transaction.Commit();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when the key matches no report or the activity id matches no row in that
        /// report.
        /// </summary>
        public async Task<ActivityReportActivity> GetActivityAsync(string timelinePublishKey, int activityId,
            CancellationToken cancellationToken)
        {
            using (Profiler.Task("SqlActivityReportDatabase.GetActivity"))
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                var reportId = await GetReportIdAsync(connection, timelinePublishKey, cancellationToken).ConfigureAwait(false);

                if (reportId == null)
                    return null;

                // The rows are read synchronously from the open connection; FirstOrDefault takes
                // the first mapped row, or null when there is none.
                return connection.EnumerateValues(_activityDatabaseProvider.GetActivitySql(),
                        DbQueryParameter.Create("ReportId", reportId),
                        DbQueryParameter.Create("ActivityId", activityId))
                    .Select(CreateActivity)
                    .FirstOrDefault();
            }
        }

        /// <summary>
        /// Returns an empty array when the report is missing or no ids are given; the report check
        /// comes first, so a null id array returns empty when no report exists.
        /// </summary>
        public async Task<ActivityReportActivity[]> GetActivitiesAsync(string timelinePublishKey, int[] activityIds, CancellationToken cancellationToken)
        {
            using (Profiler.Task("SqlActivityReportDatabase.GetActivitiesById"))
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                var reportId = await GetReportIdAsync(connection, timelinePublishKey, cancellationToken).ConfigureAwait(false);

                if (reportId == null || !activityIds.Any())
                {
                    return new ActivityReportActivity[] { };
                }

                var activities = new List<ActivityReportActivity>();
                // Ids are sent in chunks of 100 parameters; 250 ids give three queries with 100,
                // 100 and 50 parameters. Results are appended in batch order.
                foreach (var batch in activityIds.Batch(100))
                {
                    // Parameter names restart at ActivityId0 in each batch, because every batch
                    // builds its own SQL text from those names.
                    var parameters = batch
                        .Select((aId, i) => DbQueryParameter.Create($"ActivityId{i}", aId))
                        .ToArray();
                    var sql = _activityDatabaseProvider.GetActivitiesByIdsSql(parameters.Select(p => p.Name));
                    // ReportId is appended after the id parameters, so every batch is limited to
                    // the same report.
                    var allParams = parameters.AppendItem(DbQueryParameter.Create("ReportId", reportId.Value)).ToArray();

                    activities.AddRange(connection.EnumerateValues(sql, allParams)
                        .Select(CreateActivity));
                }
                return activities.ToArray();
            }
        }

        /// <summary>
        /// Same batching as GetActivitiesAsync, with group ids as GroupId0 to GroupId99 and the SQL
        /// built from those names.
        /// </summary>
        public async Task<ActivityReportActivity[]> GetActivitiesByGroupIdsAsync(string timelinePublishKey, int[] groupIds, CancellationToken cancellationToken)
        {
            using (Profiler.Task("SqlActivityReportDatabase.GetActivitiesByGroupIdsAsync"))
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                var reportId = await GetReportIdAsync(connection, timelinePublishKey, cancellationToken).ConfigureAwait(false);

                if (reportId == null || !groupIds.Any())
                {
                    return new ActivityReportActivity[] { };
                }

                var activities = new List<ActivityReportActivity>();
                // Each group-id batch is a separate query, so an activity that matches groups in
                // two batches is read once per batch.
                foreach (var batch in groupIds.Batch(100))
                {
                    var parameters = batch
                        .Select((groupId, i) => DbQueryParameter.Create($"GroupId{i}", groupId))
                        .ToArray();
                    var sql = _activityDatabaseProvider.GetActivitiesByGroupIdsSql(parameters.Select(p => p.Name));
                    var allParams = parameters.AppendItem(DbQueryParameter.Create("ReportId", reportId.Value)).ToArray();

                    activities.AddRange(connection.EnumerateValues(sql, allParams)
                        .Select(CreateActivity)
                        .ToArray());
                }
                return activities.ToArray();
            }
        }

        /// <summary>
        /// Same batching as GetActivitiesAsync, keyed on group-list ids named GroupListId0 onward;
        /// an empty id array or an unknown key returns an empty array.
        /// </summary>
        public async Task<ActivityReportActivity[]> GetActivitiesByGroupListIdsAsync(string timelinePublishKey, int[] groupListIds, CancellationToken cancellationToken)
        {
            using (Profiler.Task("SqlActivityReportDatabase.GetActivitiesByGroupListIds"))
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                var reportId = await GetReportIdAsync(connection, timelinePublishKey, cancellationToken).ConfigureAwait(false);

                if (reportId == null || !groupListIds.Any())
                {
                    return new ActivityReportActivity[] { };
                }

                var activities = new List<ActivityReportActivity>();
                // As with groups, each batch of 100 group-list ids is a separate query whose
                // results are appended in batch order.
                foreach (var batch in groupListIds.Batch(100))
                {
                    var parameters = batch
                        .Select((glId, i) => DbQueryParameter.Create($"GroupListId{i}", glId))
                        .ToArray();
                    var sql = _activityDatabaseProvider.GetActivitiesByGroupListIdsSql(parameters.Select(p => p.Name));
                    var allParams = parameters.AppendItem(DbQueryParameter.Create("ReportId", reportId.Value)).ToArray();

                    activities.AddRange(connection.EnumerateValues(sql, allParams)
                        .Select(CreateActivity)
                        .ToArray());
                }
                return activities.ToArray();
            }
        }
    }
}
