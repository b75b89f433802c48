/*
 * Applies one report update inside a transaction that the caller owns. UpdateAsync first writes
 * the report row through SqlReportingDatabase, which checks the update's timestamp and returns the
 * report id. It then writes the timeline, folders, groups and group lists under that id, in that
 * order. Each entity step deletes, then updates, then inserts, and any update that does not touch
 * exactly one row throws DBConcurrencyException. Nothing here catches that exception, so it
 * reaches the caller that owns the transaction. The cache entry is handed to the transaction to
 * run after commit rather than set at once.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Json;
using Oblatix.ManicTime.Shared.Profiling;
using Shared.Storage.Databases;
using Shared.Storage.Reporting.Generator;

namespace Shared.Storage.Reporting.Sql
{
    /// <summary>Writes one <see cref="ReportUpdate"/> to the report row and the entity tables, in the caller's transaction.</summary>
    public class SqlReportDatabaseHelper
    {
        /// <summary>
        /// Owned by the caller. Every write goes through it, so the report row and all entity rows
        /// commit or roll back together.
        /// </summary>
        private readonly IDatabaseTransaction _transaction;
        private readonly SqlReportingDatabase _reportingDatabase;
        private readonly ISqlEntityReportDatabaseProvider _entityDatabaseProvider;
        private readonly string _reportName;
        /// <summary>
        /// The change set being written. Each step reads its own create, update and delete lists
        /// from it, and its Timestamp must match the stored report row.
        /// </summary>
        private readonly ReportUpdate _update;
        /// <summary>
        /// Gets the written report and its timeline, but only through the after-commit callback in
        /// UpdateAsync.
        /// </summary>
        private readonly SqlEntityReportCache _entityReportCache;

        /// <summary>
        /// Only stores its arguments. No database work happens until UpdateAsync runs.
        /// </summary>
        public SqlReportDatabaseHelper(IDatabaseTransaction transaction, SqlReportingDatabase reportingDatabase, ISqlEntityReportDatabaseProvider entityDatabaseProvider,
            string reportName, ReportUpdate update, SqlEntityReportCache entityReportCache)
        {
            _transaction = transaction;
            _reportingDatabase = reportingDatabase;
            _entityDatabaseProvider = entityDatabaseProvider;
            _reportName = reportName;
            _update = update;
            _entityReportCache = entityReportCache;
        }

        /// <summary>
        /// Returns the report row as stored after the write, carrying its new timestamp. It throws
        /// DBConcurrencyException when the row could not be written, either because its timestamp
        /// changed or because a new report was expected while a live one already exists.
        /// </summary>
        public async Task<SqlReport> UpdateAsync(CancellationToken cancellationToken)
        {
            using (Profiler.Task("SqlReportDatabaseHelper.Update"))
            {
                // The min time of a stored report is set only by DeleteBeforeMinTime; a new report is created with the update's min time.
                var report = await _reportingDatabase.UpdateReportAsync(_transaction, _update.NewSubscriptionPosition, DateTime.UtcNow, _update.SubscriptionKey, _reportName,
                    _update.TimelinePublishKey, _update.TimelineKey, _update.Timestamp, _update.MinTime, false, cancellationToken).ConfigureAwait(false);

                // The entity steps key every row by the report id, so they can run only after the
                // report row has been written and its id is known.
                await UpdateTimelineAsync(report.ReportId, cancellationToken).ConfigureAwait(false);
                await UpdateFoldersAsync(report.ReportId, cancellationToken).ConfigureAwait(false);
                await UpdateGroupsAsync(report.ReportId, cancellationToken).ConfigureAwait(false);
                await UpdateGroupListsAsync(report.ReportId, cancellationToken).ConfigureAwait(false);

                // The created timeline wins, then the updated one, then the existing one. For
                // example, an update with only UpdateTimeline set caches that timeline.
                var timeline = _update.CreateTimeline ?? _update.UpdateTimeline ?? _update.ExistingTimeline;
                // Registered with the transaction instead of run now, so the cache is not set when
                // a later step throws and the transaction is not committed.
                _transaction.ExecuteAfterSuccessfulCommit(() => _entityReportCache.Set(report, timeline));

                return report;
            }
        }

        /// <summary>
        /// Writes at most one timeline row. CreateTimeline is inserted; otherwise UpdateTimeline is
        /// updated in place. When both are set only the insert runs, and when neither is set
        /// nothing is written.
        /// </summary>
        private async Task UpdateTimelineAsync(int reportId, CancellationToken cancellationToken)
        {
            using (Profiler.Task("SqlReportDatabaseHelper.UpdateTimeline"))
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (_update.CreateTimeline != null)
                {
                    var t = _update.CreateTimeline;
                    // Row values are positional, so their order must match TimelineTable's
                    // columns. Both schema versions are stored as strings and Other as JSON.
                    await _transaction.InsertRowsAsync(_entityDatabaseProvider.TimelineTable, new[]
                    {
                        DbRow.Create(reportId, t.TimelineKey, t.PublishKey, t.Name, t.SchemaName, t.SchemaVersion.ToString(), t.BaseSchemaName, t.BaseSchemaVersion.ToString(), t.OwnerId,
                            t.EnvironmentId, JsonConvert.SerializeObject(t.Other, JsonSettings.Default))
                    }, cancellationToken).ConfigureAwait(false);
                }
                else if (_update.UpdateTimeline != null)
                {
                    var t = _update.UpdateTimeline;
                    // The parameter names must match the ones used in the SQL that
                    // UpdateTimelineSql returns.
                    var updatedCount = await _transaction.ExecuteNonQueryAsync(_entityDatabaseProvider.UpdateTimelineSql(),
                        new[]
                        {
                            DbQueryParameter.Create("ReportId", reportId),
                            DbQueryParameter.Create("TimelineKey", t.TimelineKey),
                            DbQueryParameter.Create("PublishKey", t.PublishKey),
                            DbQueryParameter.Create("Name", t.Name),
                            DbQueryParameter.Create("SchemaName", t.SchemaName),
                            DbQueryParameter.Create("SchemaVersion", t.SchemaVersion.ToString()),
                            DbQueryParameter.Create("BaseSchemaName", t.BaseSchemaName),
                            DbQueryParameter.Create("BaseSchemaVersion", t.BaseSchemaVersion.ToString()),
                            DbQueryParameter.Create("OwnerId", t.OwnerId),
                            DbQueryParameter.Create("EnvironmentId", t.EnvironmentId),
                            DbQueryParameter.Create("Other", JsonConvert.SerializeObject(t.Other, JsonSettings.Default))
                        }, cancellationToken).ConfigureAwait(false);
                    // Any count but one means the report had no single timeline row to update, so
                    // the write is rejected instead of being silently lost.
                    if (updatedCount != 1)
                    {
                        throw new DBConcurrencyException($"Timeline of report '{_update.TimelinePublishKey}' not updated.");
                    }
                }
            }
        }

        /// <summary>
        /// Deletes, then updates, then inserts folders. Each updated folder is its own statement,
        /// while all created folders go in one InsertRowsAsync call.
        /// </summary>
        private async Task UpdateFoldersAsync(int reportId, CancellationToken cancellationToken)
        {
            using (Profiler.Task("SqlReportDatabaseHelper.UpdateFolders"))
            {
                await DeleteAsync(reportId, _update.DeleteFolderIds, "FolderId", _entityDatabaseProvider.DeleteFoldersSql, cancellationToken).ConfigureAwait(false);

                foreach (var folder in _update.UpdateFolders)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // CurrentChangeId is split into its Sequence and RandomValue columns, both
                    // here and in the insert below.
                    var updatedCount = await _transaction.ExecuteNonQueryAsync(_entityDatabaseProvider.UpdateFolderSql(),
                        new[]
                        {
                            DbQueryParameter.Create("ReportId", reportId),
                            DbQueryParameter.Create("FolderId", folder.FolderId),
                            DbQueryParameter.Create("Key", folder.Key),
                            DbQueryParameter.Create("Name", folder.Name),
                            DbQueryParameter.Create("Color", folder.Color),
                            DbQueryParameter.Create("SourceId", folder.SourceId),
                            DbQueryParameter.Create("CurrentChangeSequence", folder.CurrentChangeId.Sequence),
                            DbQueryParameter.Create("CurrentChangeRandomValue", folder.CurrentChangeId.RandomValue),
                            DbQueryParameter.Create("Other", JsonConvert.SerializeObject(folder.Other, JsonSettings.Default))
                        }, cancellationToken).ConfigureAwait(false);
                    // Zero rows means this folder id is not stored under this report. The
                    // exception stops the groups and group lists from being written.
                    if (updatedCount != 1)
                    {
                        throw new DBConcurrencyException($"Folder '{folder.FolderId}' of report '{_update.TimelinePublishKey}' not updated.");
                    }
                }

                // Nothing is inserted when there are no new folders, so InsertRowsAsync is never
                // called with an empty row set.
                if (_update.CreateFolders.Any())
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // Positional row in the same field order as the update parameters above; it
                    // must match FolderTable's columns.
                    var rows = _update.CreateFolders.Select(f => DbRow.Create(reportId, f.FolderId, f.Key, f.Name, f.Color, f.SourceId, f.CurrentChangeId.Sequence, f.CurrentChangeId.RandomValue,
                        JsonConvert.SerializeObject(f.Other, JsonSettings.Default))).ToArray();
                    await _transaction.InsertRowsAsync(_entityDatabaseProvider.FolderTable, rows, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Same delete, update, insert order and the same exactly-one-row check as
        /// UpdateFoldersAsync, applied to the group columns.
        /// </summary>
        private async Task UpdateGroupsAsync(int reportId, CancellationToken cancellationToken)
        {
            using (Profiler.Task("SqlReportDatabaseHelper.UpdateGroups"))
            {
                await DeleteAsync(reportId, _update.DeleteGroupIds, "GroupId", _entityDatabaseProvider.DeleteGroupsSql, cancellationToken).ConfigureAwait(false);

                foreach (var group in _update.UpdateGroups)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    var updatedCount = await _transaction.ExecuteNonQueryAsync(_entityDatabaseProvider.UpdateGroupSql(),
                        new[]
                        {
                            DbQueryParameter.Create("ReportId", reportId),
                            DbQueryParameter.Create("GroupId", group.GroupId),
                            DbQueryParameter.Create("ReportGroupType", group.ReportGroupType),
                            DbQueryParameter.Create("KeyHash", group.KeyHash),
                            DbQueryParameter.Create("Key", group.Key),
                            DbQueryParameter.Create("Name", group.Name),
                            DbQueryParameter.Create("Color", group.Color),
                            DbQueryParameter.Create("SkipColor", group.SkipColor),
                            DbQueryParameter.Create("Icon16", group.Icon16),
                            DbQueryParameter.Create("Icon32", group.Icon32),
                            DbQueryParameter.Create("FolderId", group.FolderId),
                            DbQueryParameter.Create("GroupType", group.GroupType),
                            DbQueryParameter.Create("IsBillable", group.IsBillable),
                            DbQueryParameter.Create("CommonId", group.CommonId),
                            DbQueryParameter.Create("SourceId", group.SourceId),
                            DbQueryParameter.Create("CurrentChangeSequence", group.CurrentChangeId.Sequence),
                            DbQueryParameter.Create("CurrentChangeRandomValue", group.CurrentChangeId.RandomValue),
                            DbQueryParameter.Create("Other", JsonConvert.SerializeObject(group.Other, JsonSettings.Default))
                        }, cancellationToken).ConfigureAwait(false);
                    if (updatedCount != 1)
                    {
                        throw new DBConcurrencyException($"Group '{group.GroupId}' of report '{_update.TimelinePublishKey}' not updated.");
                    }
                }

                if (_update.CreateGroups.Any())
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // Field order mirrors the update parameters above and must match GroupTable's
                    // columns.
                    var rows = _update.CreateGroups.Select(g => DbRow.Create(reportId, g.GroupId, g.ReportGroupType, g.KeyHash, g.Key, g.Name, g.Color, g.SkipColor, g.Icon16, g.Icon32,
                        g.FolderId, g.GroupType, g.IsBillable, g.CommonId, g.SourceId, g.CurrentChangeId.Sequence, g.CurrentChangeId.RandomValue,
                        JsonConvert.SerializeObject(g.Other, JsonSettings.Default))).ToArray();
                    await _transaction.InsertRowsAsync(_entityDatabaseProvider.GroupTable, rows, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Group lists also own ordered item rows that link them to groups. Items of an updated
        /// list are replaced as a whole rather than changed one by one.
        /// </summary>
        private async Task UpdateGroupListsAsync(int reportId, CancellationToken cancellationToken)
        {
            using (Profiler.Task("SqlReportDatabaseHelper.UpdateGroupLists"))
            {
                // Items of a deleted list are removed before the list itself, so no item row is
                // left for a list that is gone.
                await DeleteAsync(reportId, _update.DeleteGroupListIds, "GroupListId", _entityDatabaseProvider.DeleteGroupListItemsSql, cancellationToken).ConfigureAwait(false);
                await DeleteAsync(reportId, _update.DeleteGroupListIds, "GroupListId", _entityDatabaseProvider.DeleteGroupListsSql, cancellationToken).ConfigureAwait(false);

                // A list whose key or name was recalculated can be in UpdateGroupLists twice (the same instance).
                var updateGroupLists = _update.UpdateGroupLists.Distinct().ToArray();
                foreach (var groupList in updateGroupLists)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // Each distinct updated list is written once and must match exactly one stored
                    // row.
                    var updatedCount = await _transaction.ExecuteNonQueryAsync(_entityDatabaseProvider.UpdateGroupListSql(),
                        new[]
                        {
                            DbQueryParameter.Create("ReportId", reportId),
                            DbQueryParameter.Create("GroupListId", groupList.GroupListId),
                            DbQueryParameter.Create("ReportGroupType", groupList.ReportGroupType),
                            DbQueryParameter.Create("KeyHash", groupList.KeyHash),
                            DbQueryParameter.Create("Key", groupList.Key),
                            DbQueryParameter.Create("Name", groupList.Name),
                            DbQueryParameter.Create("Color", groupList.Color),
                            DbQueryParameter.Create("IsBillable", groupList.IsBillable),
                            DbQueryParameter.Create("CommonId", groupList.CommonId),
                            DbQueryParameter.Create("SourceId", groupList.SourceId),
                            DbQueryParameter.Create("CurrentChangeSequence", groupList.CurrentChangeId.Sequence),
                            DbQueryParameter.Create("CurrentChangeRandomValue", groupList.CurrentChangeId.RandomValue),
                            DbQueryParameter.Create("Other", JsonConvert.SerializeObject(groupList.Other, JsonSettings.Default))
                        }, cancellationToken).ConfigureAwait(false);
                    if (updatedCount != 1)
                    {
                        throw new DBConcurrencyException($"Group list '{groupList.GroupListId}' of report '{_update.TimelinePublishKey}' not updated.");
                    }
                }

                // All old items of the updated lists are deleted here. New items are then inserted
                // from GroupIds below, so each updated list ends up with exactly its current group
                // ids.
                await DeleteAsync(reportId, updateGroupLists.Select(gl => gl.GroupListId).ToArray(), "GroupListId", _entityDatabaseProvider.DeleteGroupListItemsSql, cancellationToken)
                    .ConfigureAwait(false);

                if (_update.CreateGroupLists.Any())
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // Positional row in the same field order as the update parameters above; it
                    // must match GroupListTable's columns.
                    var rows = _update.CreateGroupLists.Select(gl => DbRow.Create(reportId, gl.GroupListId, gl.ReportGroupType, gl.KeyHash, gl.Key, gl.Name, gl.Color, gl.IsBillable,
                        gl.CommonId, gl.SourceId, gl.CurrentChangeId.Sequence, gl.CurrentChangeId.RandomValue, JsonConvert.SerializeObject(gl.Other, JsonSettings.Default))).ToArray();
                    await _transaction.InsertRowsAsync(_entityDatabaseProvider.GroupListTable, rows, cancellationToken).ConfigureAwait(false);
                }

                // Builds item rows for created and updated lists, with display order taken from
                // the index in GroupIds. For example, list 5 with GroupIds [7, 3] gives (reportId,
                // 5, 7, 0) and (reportId, 5, 3, 1), while null GroupIds gives no items.
                var itemRows = _update.CreateGroupLists
                    .Concat(updateGroupLists)
                    .SelectMany(gl => (gl.GroupIds ?? new int[0]).Select((groupId, displayOrder) => DbRow.Create(reportId, gl.GroupListId, groupId, displayOrder)))
                    .ToArray();
                // All items go in one insert. When no list has any groups, nothing is inserted.
                if (itemRows.Any())
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    await _transaction.InsertRowsAsync(_entityDatabaseProvider.GroupListItemTable, itemRows, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Runs the delete SQL once per batch of ids. Each id gets a parameter named parameterName
        /// plus its index in the batch, getDeleteSql builds the statement from those names, and
        /// ReportId is added so that only this report's rows match. For example, ids 4 and 9 with
        /// "GroupId" bind GroupId0 = 4, GroupId1 = 9 and ReportId. An empty array runs no
        /// statement, and the deleted count is not checked, so ids that are already gone are
        /// ignored.
        /// </summary>
        private async Task DeleteAsync(int reportId, int[] ids, string parameterName, Func<IEnumerable<string>, string> getDeleteSql, CancellationToken cancellationToken)
        {
            // Each statement carries at most 100 id parameters plus ReportId.
            foreach (var batch in ids.Batch(100))
            {
                cancellationToken.ThrowIfCancellationRequested();

                // The index restarts at zero in every batch, so names are unique within one
                // statement, which is all the SQL needs.
                var parameters = batch.Select((id, i) => DbQueryParameter.Create(parameterName + i, id)).ToArray();
                await _transaction.ExecuteNonQueryAsync(getDeleteSql(parameters.Select(p => p.Name)), parameters.AppendItem(DbQueryParameter.Create("ReportId", reportId)).ToArray(),
                    cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
