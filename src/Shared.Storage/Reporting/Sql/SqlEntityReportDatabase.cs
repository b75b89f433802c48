/*
 * Serves reads, deletion and cleanup of one named report's stored timelines, folders, groups and
 * group lists in an SQL database. Each public read opens its own connection, resolves the publish
 * key to a report row through the reporting database, then runs provider-supplied SQL filtered by
 * that report's id, returning an empty array when no report matches. Timeline reads go through a
 * shared cache that is first filled in one pass with every report's timeline, then refreshed per
 * key when its stored report timestamp differs from the caller's. Deletion marks the report
 * deleted in a transaction, evicts it from the cache and notifies an observer, while garbage
 * collection reruns delete statements until each removes nothing. ID and key lists are sent in
 * batches of 100 numbered parameters.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Profiling;
using Newtonsoft.Json;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;
using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Reporting.Sql
{
    /// <summary>
    /// Reads are scoped by the report name given at construction; CollectGarbageAsync is the
    /// exception and takes a report id straight from its caller.
    /// </summary>
    public class SqlEntityReportDatabase : IEntityReportDatabase
    {
        private readonly string _reportName;
        private readonly ISqlDatabase _database;
        private readonly SqlReportingDatabase _reportingDatabase;
        private readonly ISqlEntityReportDatabaseProvider _entityDatabaseProvider;
        /// <summary>
        /// Keyed by timeline publish key; filled in bulk through GetTimelinesAndReportsAsync,
        /// overwritten per key by GetTimelineAndReportAsync and cleared per key by
        /// DeleteReportAsync.
        /// </summary>
        private readonly SqlEntityReportCache _entityReportCache;
        /// <summary>
        /// Gets one ReportDeleted notification after each committed deletion, carrying no details
        /// of which report was deleted.
        /// </summary>
        private readonly IObserver<ReportDeleted> _reportDeletedObserver;

        public SqlEntityReportDatabase(
            string reportName,
            ISqlDatabase database,
            SqlReportingDatabase reportingDatabase,
            ISqlEntityReportDatabaseProvider entityDatabaseProvider,
            SqlEntityReportCache entityReportCache,
            IObserver<ReportDeleted> reportDeletedObserver)
        {
            _reportName = reportName;
            _database = database;
            _reportingDatabase = reportingDatabase;
            _entityDatabaseProvider = entityDatabaseProvider;
            _entityReportCache = entityReportCache;
            _reportDeletedObserver = reportDeletedObserver;
        }

        /// <summary>
        /// Marks the report deleted with the current UTC time and the caller's timestamp rather
        /// than removing its rows here. If marking or committing throws, the transaction is
        /// disposed uncommitted and neither the cache nor the observer is touched.
        /// </summary>
        public async Task DeleteReportAsync(string timelinePublishKey, RandomSequence timestamp, CancellationToken cancellationToken)
        {
            using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                await _reportingDatabase.MarkReportDeletedAsync(transaction, DateTime.UtcNow, _reportName, timelinePublishKey, timestamp, cancellationToken).ConfigureAwait(false);

                // Committing before evicting and notifying means observers only hear about
                // deletions that are stored.
                transaction.Commit();

                // Evicted so a later GetTimelineAsync cannot return the deleted report's timeline
                // from memory without going to the database.
                _entityReportCache.Remove(timelinePublishKey);

                _reportDeletedObserver.OnNext(new ReportDeleted());
            }
        }

        /// <summary>
        /// Lists every report stored under this report name, unwrapping each SqlReport into its
        /// Report.
        /// </summary>
        public async Task<Report[]> GetReportsAsync(CancellationToken cancellationToken)
        {
            using (Profiler.Task("GetReports"))
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                return (await _reportingDatabase.GetReportsAsync(connection, _reportName, cancellationToken).ConfigureAwait(false)).Select(s => s.Report).ToArray();
            }
        }

        /// <summary>
        /// Returns null rather than throwing when no report of this name has the given publish key.
        /// </summary>
        public async Task<Report> GetReportAsync(string timelinePublishKey, CancellationToken cancellationToken)
        {
            using (Profiler.Task("GetReport"))
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                var report = await GetReportAsync(connection, timelinePublishKey, cancellationToken).ConfigureAwait(false);

                return report?.Report;
            }
        }

        /// <summary>
        /// Returns the timeline that belongs to exactly the report version the caller holds. A
        /// report with no timestamp yields null. Example: the cache holds timestamp (5,7) but the
        /// caller passes (5,8), so the key is reloaded from the database; if the database now has
        /// (5,8) that timeline is returned and cached, and if it still has (5,7) a
        /// DBConcurrencyException is thrown.
        /// </summary>
        public async Task<ReportTimeline> GetTimelineAsync(Report report, CancellationToken cancellationToken)
        {
            using (Profiler.Task(nameof(GetTimelineAsync)))
            {
                if (report == null)
                {
                    throw new ArgumentNullException(nameof(report));
                }

                if (report.Timestamp == null)
                {
                    return null;
                }

                // Passes the bulk loader as a delegate; the cache decides whether it needs to run
                // it.
                await _entityReportCache.EnsurePopulatedAsync(GetTimelinesAndReportsAsync, cancellationToken).ConfigureAwait(false);

                var timelineAndReport = _entityReportCache.Get(report.TimelinePublishKey);

                // If cache doesn't have it or it's not the latest version, query it from the database.
                if (timelineAndReport == null || !Equals(timelineAndReport.Item2?.Report?.Timestamp, report.Timestamp))
                {
                    // Reloading just this key also writes the fresh pair into the cache, so the
                    // next call with the same timestamp is served from memory.
                    timelineAndReport = await GetTimelineAndReportAsync(report.TimelinePublishKey, cancellationToken).ConfigureAwait(false);

                    // If the changeId expected isn't what's contained or if the timeline doesn't exist in the database, abort.
                    if (timelineAndReport == null || !Equals(timelineAndReport.Item2?.Report?.Timestamp, report.Timestamp))
                    {
                        // The message shows the expected timestamp and the one found, which is
                        // empty when the report row no longer exists.
                        throw new DBConcurrencyException(
                            $"Invalid report timestamp for '{report.ReportName}' report '{report.TimelineKey}'. Expected '{report.Timestamp.Format()}', but was '{timelineAndReport?.Item2?.Report?.Timestamp?.Format()}'.");
                    }
                }

                // Can be null when the report exists but has no timeline row, since the single-key
                // load keeps a missing timeline as null.
                return timelineAndReport.Item1;
            }
        }

        /// <summary>
        /// A null folderIds returns every folder of the report, while an empty array produces no
        /// batches and so an empty result.
        /// </summary>
        public async Task<ReportFolder[]> GetFoldersAsync(string timelinePublishKey, int[] folderIds, CancellationToken cancellationToken)
        {
            using (Profiler.Task("GetFolders"))
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                var reportId = (await GetReportAsync(connection, timelinePublishKey, cancellationToken).ConfigureAwait(false))?.ReportId;

                if (reportId == null)
                {
                    return new ReportFolder[0];
                }

                // ToArray runs inside the using block because the lazy iterators read from this
                // connection and must finish before it is disposed.
                return folderIds == null
                    ? GetAllFolders(connection, reportId.Value, cancellationToken).ToArray()
                    : GetFolders(connection, reportId.Value, folderIds, cancellationToken).ToArray();
            }
        }

        /// <summary>
        /// Returns all groups of the report, or an empty array when the publish key matches no
        /// report.
        /// </summary>
        public async Task<ReportGroup[]> GetGroupsAsync(string timelinePublishKey, CancellationToken cancellationToken)
        {
            using (Profiler.Task("GetGroupsByGroupIds"))
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                var reportId = (await GetReportAsync(connection, timelinePublishKey, cancellationToken).ConfigureAwait(false))?.ReportId;
                return reportId == null ? new ReportGroup[0] : GetGroups(connection, reportId.Value, cancellationToken).ToArray();
            }
        }

        /// <summary>
        /// Duplicate ids are removed before querying, so each matching group comes back once.
        /// </summary>
        public async Task<ReportGroup[]> GetGroupsAsync(string timelinePublishKey, int[] groupIds, CancellationToken cancellationToken)
        {
            using (Profiler.Task("GetGroupsByGroupIds"))
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                var reportId = (await GetReportAsync(connection, timelinePublishKey, cancellationToken).ConfigureAwait(false))?.ReportId;
                return reportId == null ? new ReportGroup[0] : GetGroups(connection, reportId.Value, groupIds, cancellationToken).ToArray();
            }
        }

        /// <summary>
        /// Keys are converted with ReportHelper.CreateKeyHash first, so the lookup matches stored
        /// key hashes rather than raw keys; groupKeys must not be null.
        /// </summary>
        public async Task<ReportGroup[]> GetGroupsAsync(string timelinePublishKey, string[] groupKeys, CancellationToken cancellationToken)
        {
            using (Profiler.Task("GetGroupsByGroupKeys"))
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                var reportId = (await GetReportAsync(connection, timelinePublishKey, cancellationToken).ConfigureAwait(false))?.ReportId;
                return reportId == null ? new ReportGroup[0] : GetGroups(connection, reportId.Value, groupKeys.Select(ReportHelper.CreateKeyHash).ToArray(), cancellationToken).ToArray();
            }
        }

        /// <summary>
        /// Returns groups whose folder id is in folderIds, queried 100 folder ids at a time.
        /// </summary>
        public async Task<ReportGroup[]> GetGroupsByFolderIdsAsync(string timelinePublishKey, int[] folderIds, CancellationToken cancellationToken)
        {
            using (Profiler.Task(nameof(GetGroupsByFolderIdsAsync)))
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                var reportId = (await GetReportAsync(connection, timelinePublishKey, cancellationToken).ConfigureAwait(false))?.ReportId;
                return reportId == null ? new ReportGroup[0] : GetGroupsByFolderIds(connection, reportId.Value, folderIds, cancellationToken).ToArray();
            }
        }

        /// <summary>
        /// Returns every group list of the report, each with its group ids filled in.
        /// </summary>
        public async Task<ReportGroupList[]> GetGroupListsAsync(string timelinePublishKey, CancellationToken cancellationToken)
        {
            using (Profiler.Task("GetGroupListsByGroupListIds"))
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                var reportId = (await GetReportAsync(connection, timelinePublishKey, cancellationToken).ConfigureAwait(false))?.ReportId;
                return reportId == null ? new ReportGroupList[0] : GetGroupLists(connection, reportId.Value, cancellationToken).ToArray();
            }
        }

        /// <summary>
        /// Duplicate ids are removed; lists and their items are read batch by batch.
        /// </summary>
        public async Task<ReportGroupList[]> GetGroupListsAsync(string timelinePublishKey, int[] groupListIds, CancellationToken cancellationToken)
        {
            using (Profiler.Task("GetGroupListsByGroupListIds"))
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                var reportId = (await GetReportAsync(connection, timelinePublishKey, cancellationToken).ConfigureAwait(false))?.ReportId;
                return reportId == null ? new ReportGroupList[0] : GetGroupLists(connection, reportId.Value, groupListIds, cancellationToken).ToArray();
            }
        }

        /// <summary>
        /// Keys are hashed with ReportHelper.CreateKeyHash before matching, the same way as the
        /// group key overload.
        /// </summary>
        public async Task<ReportGroupList[]> GetGroupListsAsync(string timelinePublishKey, string[] groupListKeys, CancellationToken cancellationToken)
        {
            using (Profiler.Task("GetGroupListsByKeys"))
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                var reportId = (await GetReportAsync(connection, timelinePublishKey, cancellationToken).ConfigureAwait(false))?.ReportId;
                return reportId == null ? new ReportGroupList[0] : GetGroupLists(connection, reportId.Value, groupListKeys.Select(ReportHelper.CreateKeyHash).ToArray(), cancellationToken).ToArray();
            }
        }

        /// <summary>
        /// Works in two phases: first it finds the group lists whose items include any given group
        /// id, then it loads those lists. Example: 250 distinct group ids run as item queries of
        /// 100, 100 and 50; if they hit 130 lists, those lists are loaded in batches of 100 and 30.
        /// </summary>
        public async Task<ReportGroupList[]> GetGroupListsContainingGroupIdsAsync(string timelinePublishKey, int[] groupIds, CancellationToken cancellationToken)
        {
            using (Profiler.Task("GetGroupListsContainingGroupIds"))
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                var reportId = (await GetReportAsync(connection, timelinePublishKey, cancellationToken).ConfigureAwait(false))?.ReportId;
                if (reportId == null)
                {
                    return new ReportGroupList[0];
                }

                // Get "group lists containing group ids"
                var groupIdsByGroupListId = new Dictionary<int, int[]>();
                // The number of parameters in each 'IN' is restricted by the database.
                // For that reason, Query is divided into batches of parameters.
                foreach (var groupIdsBatch in groupIds.Distinct().Batch(100))
                {
                    // Names restart at GroupId0 in every batch, which works because each batch is
                    // its own command.
                    var groupIdParameters = groupIdsBatch.Select((id, i) => DbQueryParameter.Create("GroupId" + i, id)).ToArray();
                    // A later batch overwrites an earlier entry for the same group list id, so a
                    // list found in two batches keeps the item array from the last one.
                    GetGroupListItems(connection, _entityDatabaseProvider.GetGroupListItemsForGroupListsContainingGroupIdsSql(groupIdParameters.Select(p => p.Name)), groupIdParameters.AppendItem(DbQueryParameter.Create("ReportId", reportId)).ToArray()).Each(kv => { groupIdsByGroupListId[kv.Key] = kv.Value; });
                }

                // Get the group lists found above
                var groupLists = new List<ReportGroupList>();
                // Only lists found in the first phase are loaded, so an empty groupIds array skips
                // both phases and returns nothing.
                foreach (var groupListIdsBatch in groupIdsByGroupListId.Keys.Batch(100))
                {
                    var groupListIdParameters = groupListIdsBatch.Select((id, i) => DbQueryParameter.Create("GroupListId" + i, id)).ToArray();
                    // The null key-hash argument means the lists are filtered by id and report
                    // only.
                    connection.EnumerateValues(_entityDatabaseProvider.GetGroupListsSql(groupListIdParameters.Select(p => p.Name), null), groupListIdParameters.AppendItem(DbQueryParameter.Create("ReportId", reportId)).ToArray())
                        .Each(r => { groupLists.Add(CreateGroupList(r, groupIdsByGroupListId)); });
                }

                return groupLists.ToArray();
            }
        }

        public async Task CollectGarbageAsync(int reportId, CancellationToken cancellationToken)
        {
            await CollectGarbageAsync(reportId, _entityDatabaseProvider.CollectTimelineGarbageSql(), cancellationToken).ConfigureAwait(false);
            await CollectGarbageAsync(reportId, _entityDatabaseProvider.CollectFolderGarbageSql(), cancellationToken).ConfigureAwait(false);
            await CollectGarbageAsync(reportId, _entityDatabaseProvider.CollectGroupGarbageSql(), cancellationToken).ConfigureAwait(false);
            await CollectGarbageAsync(reportId, _entityDatabaseProvider.CollectGroupListGarbageSql(), cancellationToken).ConfigureAwait(false);
            await CollectGarbageAsync(reportId, _entityDatabaseProvider.CollectGroupListItemGarbageSql(), cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Loader handed to the cache: one query for every report of this name and one for every
        /// timeline, both read inside a single transaction so they agree with each other. Each
        /// report is paired with its timeline or with null when it has none.
        /// </summary>
        private async Task<Tuple<ReportTimeline, SqlReport>[]> GetTimelinesAndReportsAsync(CancellationToken cancellationToken)
        {
            using (Profiler.Task("GetTimelinesAndReports"))
            {
                // Single query for all reports and one for all timelines.
                SqlReport[] reports;

                using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
                {
                    reports = await _reportingDatabase.GetReportsAsync(transaction, _reportName, cancellationToken).ConfigureAwait(false);
                    if (!reports.Any())
                    {
                        // Returns before the timeline query runs; the transaction is disposed
                        // without a commit.
                        return new Tuple<ReportTimeline, SqlReport>[0];
                    }

                    // The first column is the report id used as the key, so timeline fields start
                    // at offset 1; a report id appearing twice makes ToDictionary throw.
                    var timelines = transaction.EnumerateValues(_entityDatabaseProvider.GetTimelinesSql()).ToDictionary(r => r[0].AsInt32(), r => CreateTimeline(r, 1));
                    transaction.Commit();

                    // GetValueOrDefault gives null for a report without a timeline row, and the
                    // pair is still kept.
                    return reports.Select(r => Tuple.Create(timelines.GetValueOrDefault(r.ReportId), r)).ToArray();
                }
            }
        }

        /// <summary>
        /// Reads one report and its timeline in one transaction, returns null when no report
        /// matches, and stores the pair in the cache even when the timeline is null.
        /// </summary>
        private async Task<Tuple<ReportTimeline, SqlReport>> GetTimelineAndReportAsync(string timelinePublishKey, CancellationToken cancellationToken)
        {
            using (Profiler.Task("GetTimelineAndReport"))
            using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                var report = await GetReportAsync(transaction, timelinePublishKey, cancellationToken).ConfigureAwait(false);
                if (report == null)
                {
                    return null;
                }

                // Offset 0 because these rows start with the timeline key and lack the leading
                // report id column of the bulk query; only the first row is used.
                var timeline = transaction.EnumerateValues(_entityDatabaseProvider.GetTimelineSql(), DbQueryParameter.Create("ReportId", report.ReportId)).Select(r => CreateTimeline(r, 0)).FirstOrDefault();

                transaction.Commit();

                // The cache is updated only after the commit succeeds.
                _entityReportCache.Set(report, timeline);

                return Tuple.Create(timeline, report);
            }
        }

        /// <summary>
        /// A lazy iterator: nothing runs until the caller enumerates, so cancellation is checked
        /// when enumeration starts and again before each batch, not when the method is called.
        /// </summary>
        private IEnumerable<ReportFolder> GetFolders(IDatabaseConnection connection, int reportId, int[] folderIds, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // The batch of 100 keeps each IN list under the database's parameter limit; for
            // example 230 distinct ids run as 100, 100 and 30.
            foreach (var folderIdBatch in folderIds.Distinct().Batch(100))
            {
                cancellationToken.ThrowIfCancellationRequested();

                var folderIdParameters = folderIdBatch.Select((id, i) => DbQueryParameter.Create("FolderId" + i, id)).ToArray();
                foreach (var folder in connection.EnumerateValues(_entityDatabaseProvider.GetFoldersSql(folderIdParameters.Select(p => p.Name)), folderIdParameters.AppendItem(DbQueryParameter.Create("ReportId", reportId)).ToArray()).Select(CreateFolder))
                {
                    yield return folder;
                }
            }
        }

        /// <summary>
        /// Passing null ids to the provider drops the id filter, so only the report id restricts
        /// the rows.
        /// </summary>
        private IEnumerable<ReportFolder> GetAllFolders(IDatabaseConnection connection, int reportId, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            foreach (var folder in connection.EnumerateValues(_entityDatabaseProvider.GetFoldersSql(null), DbQueryParameter.Create("ReportId", reportId)).Select(CreateFolder))
            {
                yield return folder;
            }
        }

        /// <summary>
        /// The three null filters (ids, key hashes, folder ids) leave only the report id
        /// restriction, returning every group of the report.
        /// </summary>
        private IEnumerable<ReportGroup> GetGroups(IDatabaseConnection connection, int reportId, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            foreach (var group in connection.EnumerateValues(_entityDatabaseProvider.GetGroupsSql(null, null, null), DbQueryParameter.Create("ReportId", reportId)).Select(CreateGroup))
            {
                yield return group;
            }
        }

        /// <summary>
        /// Only the id filter is set; the key hash and folder filters stay null.
        /// </summary>
        private IEnumerable<ReportGroup> GetGroups(IDatabaseConnection connection, int reportId, int[] groupIds, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            foreach (var groupIdBatch in groupIds.Distinct().Batch(100))
            {
                cancellationToken.ThrowIfCancellationRequested();

                var groupIdParameters = groupIdBatch.Select((id, i) => DbQueryParameter.Create("GroupId" + i, id)).ToArray();
                foreach (var row in connection.EnumerateValues(_entityDatabaseProvider.GetGroupsSql(groupIdParameters.Select(p => p.Name), null, null), groupIdParameters.AppendItem(DbQueryParameter.Create("ReportId", reportId)).ToArray()))
                {
                    yield return CreateGroup(row);
                }
            }
        }

        /// <summary>
        /// Expects already-hashed keys, which are matched against the stored hash column.
        /// </summary>
        private IEnumerable<ReportGroup> GetGroups(IDatabaseConnection connection, int reportId, string[] keyHashes, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            foreach (var keyHashBatch in keyHashes.Distinct().Batch(100))
            {
                cancellationToken.ThrowIfCancellationRequested();

                var keyHashParameters = keyHashBatch.Select((keyHash, i) => DbQueryParameter.Create("KeyHash" + i, keyHash)).ToArray();
                foreach (var row in connection.EnumerateValues(_entityDatabaseProvider.GetGroupsSql(null, keyHashParameters.Select(p => p.Name), null), keyHashParameters.AppendItem(DbQueryParameter.Create("ReportId", reportId)).ToArray()))
                {
                    yield return CreateGroup(row);
                }
            }
        }

        /// <summary>
        /// Only the folder filter is set, so groups are matched by the folder they belong to.
        /// </summary>
        private IEnumerable<ReportGroup> GetGroupsByFolderIds(IDatabaseConnection connection, int reportId, int[] folderIds, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            foreach (var folderIdBatch in folderIds.Distinct().Batch(100))
            {
                cancellationToken.ThrowIfCancellationRequested();

                var folderIdParameters = folderIdBatch.Select((id, i) => DbQueryParameter.Create("FolderId" + i, id)).ToArray();
                foreach (var row in connection.EnumerateValues(_entityDatabaseProvider.GetGroupsSql(null, null, folderIdParameters.Select(p => p.Name)), folderIdParameters.AppendItem(DbQueryParameter.Create("ReportId", reportId)).ToArray()))
                {
                    yield return CreateGroup(row);
                }
            }
        }

        /// <summary>
        /// Loads every item of the report into one dictionary first, then streams the lists; a list
        /// with no items ends up with an empty GroupIds array.
        /// </summary>
        private IEnumerable<ReportGroupList> GetGroupLists(IDatabaseConnection connection, int reportId, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Built before the loop, so item data is read once for the whole report rather than
            // once per list.
            var groupIdsByGroupListId = GetGroupListItems(connection, _entityDatabaseProvider.GetGroupListItemsSql(null), new[] { DbQueryParameter.Create("ReportId", reportId) });

            foreach (var row in connection.EnumerateValues(_entityDatabaseProvider.GetGroupListsSql(null, null), DbQueryParameter.Create("ReportId", reportId)))
            {
                yield return CreateGroupList(row, groupIdsByGroupListId);
            }
        }

        /// <summary>
        /// Each batch reads its items and then its lists, both filtered by the same id parameters.
        /// </summary>
        private IEnumerable<ReportGroupList> GetGroupLists(IDatabaseConnection connection, int reportId, int[] groupListIds, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            foreach (var groupListIdBatch in groupListIds.Distinct().Batch(100))
            {
                cancellationToken.ThrowIfCancellationRequested();

                var groupListIdParameters = groupListIdBatch.Select((id, i) => DbQueryParameter.Create("GroupListId" + i, id)).ToArray();
                var groupIdsByGroupListId = GetGroupListItems(connection, _entityDatabaseProvider.GetGroupListItemsSql(groupListIdParameters.Select(p => p.Name)), groupListIdParameters.AppendItem(DbQueryParameter.Create("ReportId", reportId)).ToArray());

                foreach (var row in connection.EnumerateValues(_entityDatabaseProvider.GetGroupListsSql(groupListIdParameters.Select(p => p.Name), null), groupListIdParameters.AppendItem(DbQueryParameter.Create("ReportId", reportId)).ToArray()))
                {
                    yield return CreateGroupList(row, groupIdsByGroupListId);
                }
            }
        }

        /// <summary>
        /// The lists are read and buffered before their items, because their ids are needed to
        /// build the item query.
        /// </summary>
        private IEnumerable<ReportGroupList> GetGroupLists(IDatabaseConnection connection, int reportId, string[] keyHashes, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            foreach (var keyHashBatch in keyHashes.Distinct().Batch(100))
            {
                cancellationToken.ThrowIfCancellationRequested();

                var keyHashParameters = keyHashBatch.Select((keyHash, i) => DbQueryParameter.Create("KeyHash" + i, keyHash)).ToArray();
                var groupLists = connection.EnumerateValues(_entityDatabaseProvider.GetGroupListsSql(null, keyHashParameters.Select(p => p.Name)), keyHashParameters.AppendItem(DbQueryParameter.Create("ReportId", reportId)).ToArray()).ToArray();
                // A batch matching no list is skipped, so no item query is sent with an empty IN
                // list.
                if (!groupLists.Any())
                {
                    continue;
                }

                // Column 0 is the group list id, the same column CreateGroupList reads.
                var groupListIdParameters = groupLists.Select(r => r[0].AsInt32()).Select((id, i) => DbQueryParameter.Create("GroupListId" + i, id)).ToArray();
                var groupIdsByGroupListId = GetGroupListItems(
                    connection,
                    _entityDatabaseProvider.GetGroupListItemsSql(groupListIdParameters.Select(p => p.Name)),
                    groupListIdParameters.AppendItem(DbQueryParameter.Create("ReportId", reportId)).ToArray());

                foreach (var row in groupLists)
                {
                    yield return CreateGroupList(row, groupIdsByGroupListId);
                }
            }
        }

        /// <summary>
        /// Groups item rows of (group list id, group id, display order) into arrays of group ids
        /// sorted by display order. Example: rows (7,3,2), (7,9,1), (8,4,0) give {7: [9,3], 8:
        /// [4]}.
        /// </summary>
        private Dictionary<int, int[]> GetGroupListItems(IDatabaseConnection connection, string sql, DbQueryParameter[] queryParameters)
        {
            return connection.EnumerateValues(sql, queryParameters)
                .Select(r => new { GroupListId = r[0].AsInt32(), GroupId = r[1].AsInt32(), DisplayOrder = r[2].AsInt32() })
                .GroupBy(x => x.GroupListId)
                .ToDictionary(g => g.Key, g => g.OrderBy(x => x.DisplayOrder).Select(x => x.GroupId).ToArray());
        }

        /// <summary>
        /// Reads ten columns starting at the offset, so the same mapper serves queries with and
        /// without a leading report id column. The two version columns must parse as Version, and
        /// the last column is JSON deserialized into an ExpandoObject.
        /// </summary>
        private ReportTimeline CreateTimeline(object[] r, int offset)
        {
            return new ReportTimeline
            {
                TimelineKey = r[offset].AsString(),
                PublishKey = r[offset + 1].AsString(),
                Name = r[offset + 2].AsString(),
                SchemaName = r[offset + 3].AsString(),
                SchemaVersion = new Version(r[offset + 4].AsString()),
                BaseSchemaName = r[offset + 5].AsString(),
                BaseSchemaVersion = new Version(r[offset + 6].AsString()),
                OwnerId = r[offset + 7].AsInt32(),
                EnvironmentId = r[offset + 8].AsString(),
                Other = JsonConvert.DeserializeObject<ExpandoObject>(r[offset + 9].AsString())
            };
        }

        /// <summary>
        /// Maps eight columns; the current change id is built from the two integer columns 5 and 6,
        /// and column 7 is JSON.
        /// </summary>
        private static ReportFolder CreateFolder(object[] row)
        {
            return new ReportFolder
            {
                FolderId = row[0].AsInt32(),
                Key = row[1].AsString(),
                Name = row[2].AsString(),
                Color = row[3].AsString(),
                SourceId = row[4].AsString(),
                CurrentChangeId = new RandomSequence(row[5].AsInt32(), row[6].AsInt32()),
                Other = JsonConvert.DeserializeObject<ExpandoObject>(row[7].AsString())
            };
        }

        /// <summary>
        /// Maps seventeen columns; folder id, billable flag and common id may be null, and the
        /// change id comes from columns 14 and 15.
        /// </summary>
        private ReportGroup CreateGroup(object[] row)
        {
            return new ReportGroup
            {
                GroupId = row[0].AsInt32(),
                ReportGroupType = row[1].AsByte(),
                KeyHash = row[2].AsString(),
                Key = row[3].AsString(),
                Name = row[4].AsString(),
                Color = row[5].AsString(),
                SkipColor = row[6].AsBoolean(),
                Icon16 = row[7].AsByteArray(),
                Icon32 = row[8].AsByteArray(),
                FolderId = row[9].AsNullableInt32(),
                GroupType = row[10].AsString(),
                IsBillable = row[11].AsNullableBoolean(),
                CommonId = row[12].AsNullableInt32(),
                SourceId = row[13].AsString(),
                CurrentChangeId = new RandomSequence(row[14].AsInt32(), row[15].AsInt32()),
                Other = JsonConvert.DeserializeObject<ExpandoObject>(row[16].AsString())
            };
        }

        /// <summary>
        /// GroupIds falls back to an empty array when the dictionary has no entry for the list, so
        /// it is never null.
        /// </summary>
        private ReportGroupList CreateGroupList(object[] row, Dictionary<int, int[]> groupIdsByGroupListId)
        {
            return new ReportGroupList
            {
                GroupListId = row[0].AsInt32(),
                ReportGroupType = row[1].AsByte(),
                KeyHash = row[2].AsString(),
                Key = row[3].AsString(),
                Name = row[4].AsString(),
                Color = row[5].AsString(),
                IsBillable = row[6].AsNullableBoolean(),
                CommonId = row[7].AsNullableInt32(),
                GroupIds = groupIdsByGroupListId.GetValueOrDefault(row[0].AsInt32()) ?? new int[0],
                SourceId = row[8].AsString(),
                CurrentChangeId = new RandomSequence(row[9].AsInt32(), row[10].AsInt32()),
                Other = JsonConvert.DeserializeObject<ExpandoObject>(row[11].AsString())
            };
        }

        /// <summary>
        /// Takes an IDatabaseQueryable so it can run on a plain connection for reads or inside the
        /// transaction of GetTimelineAndReportAsync; cancellation is checked before the query.
        /// </summary>
        private async Task<SqlReport> GetReportAsync(IDatabaseQueryable queryable, string timelinePublishKey, CancellationToken cancellationToken)
        {
            using (Profiler.Task("DoGetReport"))
            {
                cancellationToken.ThrowIfCancellationRequested();

                return await _reportingDatabase.GetReportAsync(queryable, _reportName, timelinePublishKey, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Reruns one delete statement, each pass in its own committed transaction, until a pass
        /// removes no rows. Example: passes that delete 1000, 1000, 300 and 0 rows take four
        /// transactions. Earlier passes stay committed if a later one fails.
        /// </summary>
        private async Task CollectGarbageAsync(int reportId, string collectGarbageSql, CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
                {
                    // Checked again after the transaction opens, so a cancellation that arrives
                    // while starting it does not run the delete.
                    cancellationToken.ThrowIfCancellationRequested();

                    var rowsDeleted = await transaction.ExecuteNonQueryAsync(collectGarbageSql, new[] { DbQueryParameter.Create("ReportId", reportId) }, cancellationToken).ConfigureAwait(false);

                    transaction.Commit();

                    // Leaves only after the commit, so the final empty pass is committed too.
                    if (rowsDeleted == 0)
                    {
                        break;
                    }
                }
            }

            // If the loop ended because of cancellation, this throws, so callers do not mistake a
            // cancelled cleanup for a finished one.
            cancellationToken.ThrowIfCancellationRequested();
        }
    }
}
