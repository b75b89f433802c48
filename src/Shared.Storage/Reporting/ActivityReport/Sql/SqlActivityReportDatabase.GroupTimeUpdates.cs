/*
 * Keeps a report's stored group, group-list and activity time tables in line with one report
 * update, inside the caller's transaction. It gives group lists and activities their shared common
 * ids, reusing a caller-owned cache of key-to-id pairs that grows as ids are fetched. When a
 * group's type or key changes, it resolves the old and new keys to common ids in one batch. It
 * then moves stored times for every time table rule, either by copy-then-delete or by
 * merge-then-move. Hourly activity deltas are applied as deletes followed by inserts, and
 * row-count mismatches throw DBConcurrencyException.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Profiling;
using Shared.Storage.Databases;
using Shared.Storage.Reporting.ActivityReport;

namespace Shared.Storage.Reporting.ActivityReport.Sql
{
    public partial class SqlActivityReportDatabase : IActivityReportDatabase
    {
        /// <summary>
        /// Sets CommonId on each affected group list whose type is in commonReportGroupTypes, then
        /// copies the results onto the update's own objects. It fetches ids only for keys not yet
        /// in commonIdByCommonKey and adds the fetched pairs to that dictionary, so later calls
        /// sharing it skip those lookups.
        /// </summary>
        private void UpdateGroupListCommonIds(IDatabaseTransaction transaction, ActivityReportUpdate update, byte[] commonReportGroupTypes, Dictionary<ActivityReportCommonKey, int> commonIdByCommonKey, CancellationToken cancellationToken)
        {
            // Covers group lists created or updated directly, plus those referenced by created or
            // updated activities. Every id must be in EntityCache.GroupListCache, and one id can
            // appear twice, for example when a group list is updated and also referenced by an
            // activity.
            var groupListsToSetCommonIdFor = update.ReportUpdate.CreateGroupLists
                .Concat(update.ReportUpdate.UpdateGroupLists)
                .Select(g => g.GroupListId)
                .Concat(update.CreateActivities.Concat(update.UpdateActivities).Where(a => a.GroupListId.HasValue).Select(a => a.GroupListId.Value))
                .Select(id => update.ReportUpdate.EntityCache.GroupListCache[id])
                .Where(g => commonReportGroupTypes.Contains(g.ReportGroupType))
                .Select(gl => new { CommonKey = new ActivityReportCommonKey(gl), GroupList = gl })
                .ToArray();

            // Keys already cached are filtered out, so the database lookup runs only when at least
            // one key is new.
            var commonKeysToFetch = groupListsToSetCommonIdFor.Select(x => x.CommonKey).Where(k => !commonIdByCommonKey.ContainsKey(k)).ToArray();
            if (commonKeysToFetch.Any())
                GetCommonGroupListIds(transaction, commonKeysToFetch, cancellationToken).Each(k => commonIdByCommonKey.Add(k.Key, k.Value));
            // A key the fetch did not return gets GetValueOrDefault's default of 0 as its
            // CommonId.
            groupListsToSetCommonIdFor.Each(x => x.GroupList.CommonId = commonIdByCommonKey.GetValueOrDefault(x.CommonKey));

            // Common ids were written to the cache entries above, so they are copied back onto the
            // update's group list objects. Group lists of other types receive whatever CommonId
            // their cache entry already holds.
            update.ReportUpdate.CreateGroupLists
                .Concat(update.ReportUpdate.UpdateGroupLists)
                .Each(g => g.CommonId = update.ReportUpdate.EntityCache.GroupListCache[g.GroupListId].CommonId);
            // Activities without a group list get null. The others take their cached group list's
            // CommonId, which is only refreshed above for common group types.
            update.CreateActivities.Concat(update.UpdateActivities).Each(a => a.CommonGroupListId = a.GroupListId.HasValue ? update.ReportUpdate.EntityCache.GroupListCache[a.GroupListId.Value].CommonId : null);
        }

        /// <summary>
        /// Pairs each updated group's previous key, looked up by GroupId in OldGroupKeys, with its
        /// current key. OldGroupKeys must hold every updated group. Common ids are then resolved
        /// through GetCommonGroupIds.
        /// </summary>
        private async Task MoveGroupTimesAsync(IDatabaseTransaction transaction, int reportId, ActivityReportUpdate update, CancellationToken cancellationToken)
        {
            using (Profiler.Task("MoveGroupTimesAsync"))
            {
                var oldAndNewKeys = update.ReportUpdate.UpdateGroups.Select(g => Tuple.Create(update.OldGroupKeys[g.GroupId], new ActivityReportCommonKey(g))).ToArray();
                await MoveGroupTimesAsync(transaction, reportId, oldAndNewKeys, keys => GetCommonGroupIds(transaction, keys, cancellationToken), cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Same as the group version, but uses OldGroupListKeys and resolves common ids through
        /// GetCommonGroupListIds.
        /// </summary>
        private async Task MoveGroupListTimesAsync(IDatabaseTransaction transaction, int reportId, ActivityReportUpdate update, CancellationToken cancellationToken)
        {
            using (Profiler.Task("MoveGroupListTimesAsync"))
            {
                var oldAndNewKeys = update.ReportUpdate.UpdateGroupLists.Select(g => Tuple.Create(update.OldGroupListKeys[g.GroupListId], new ActivityReportCommonKey(g))).ToArray();
                await MoveGroupTimesAsync(transaction, reportId, oldAndNewKeys, keys => GetCommonGroupListIds(transaction, keys, cancellationToken), cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Classifies each old/new key pair and moves stored times to match. Pairs with the same
        /// type and the same KeyHash need no move and are dropped. A pair whose type changed goes
        /// to the copy-and-delete path even if its hash also changed. Example: (type 1, hash A) to
        /// (type 2, hash A) is a type change, while (type 1, hash A) to (type 1, hash B) is a key
        /// change.
        /// </summary>
        private async Task MoveGroupTimesAsync(IDatabaseTransaction transaction, int reportId, Tuple<ActivityReportCommonKey, ActivityReportCommonKey>[] oldAndNewKeys, Func<ActivityReportCommonKey[], IEnumerable<KeyValuePair<ActivityReportCommonKey, int>>> getCommonIds, CancellationToken cancellationToken)
        {
            using (Profiler.Task("MoveGroupTimesAsync.Do"))
            {
                cancellationToken.ThrowIfCancellationRequested();

                var updatesWithChangedTypes = oldAndNewKeys.Where(g => g.Item1.ReportGroupType != g.Item2.ReportGroupType).ToArray();
                var updatesWithChangedKeys = oldAndNewKeys.Where(g => g.Item1.ReportGroupType == g.Item2.ReportGroupType && g.Item1.KeyHash != g.Item2.KeyHash).ToArray();

                // Returning here skips the common-id lookup when no pair moved.
                if (!updatesWithChangedTypes.Any() && !updatesWithChangedKeys.Any())
                    return;

                // Old and new keys of every moving pair are resolved in a single call. The result
                // must contain an id for each one, or the lookups below fail.
                var commonKeys = updatesWithChangedTypes.Concat(updatesWithChangedKeys).SelectMany(c => new[] { c.Item1, c.Item2 }).ToArray();
                var commonGroupIds = getCommonIds(commonKeys).ToDictionary();

                // All type changes are applied before any same-type key changes.
                foreach (var update in updatesWithChangedTypes)
                {
                    var oldGroupType = update.Item1.ReportGroupType;
                    var oldCommonGroupId = commonGroupIds[update.Item1];
                    var newGroupType = update.Item2.ReportGroupType;
                    var newCommonGroupId = commonGroupIds[update.Item2];
                    await MoveGroupTimesToNewGroupTypeAsync(transaction, reportId, oldGroupType, oldCommonGroupId, newGroupType, newCommonGroupId, cancellationToken).ConfigureAwait(false);
                }

                foreach (var update in updatesWithChangedKeys)
                {
                    var type = update.Item2.ReportGroupType;
                    var oldCommonGroupId = commonGroupIds[update.Item1];
                    var newCommonGroupId = commonGroupIds[update.Item2];
                    await MoveGroupTimesToNewCommonGroupAsync(transaction, reportId, type, oldCommonGroupId, newCommonGroupId, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// For each time table rule, copies the rows stored under the old type and common id into
        /// the new type's table under the new common id, then deletes the old rows. Copying runs
        /// first so the times exist in the new location before the source is removed.
        /// </summary>
        private async Task MoveGroupTimesToNewGroupTypeAsync(IDatabaseTransaction transaction, int reportId, byte oldGroupType, int oldCommonGroupId, byte newGroupType, int newCommonGroupId, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            foreach (var timeTableRule in ActivityReportTimeTableRules.All)
            {
                cancellationToken.ThrowIfCancellationRequested();
                await transaction.ExecuteNonQueryAsync(
                        _activityDatabaseProvider.CopyGroupTimesSql(timeTableRule, oldGroupType, newGroupType),
                        new[] { DbQueryParameter.Create("ReportId", reportId), DbQueryParameter.Create("OldCommonId", oldCommonGroupId), DbQueryParameter.Create("NewCommonId", newCommonGroupId) }
                    , cancellationToken)
                    .ConfigureAwait(false);

                cancellationToken.ThrowIfCancellationRequested();
                await transaction.ExecuteNonQueryAsync(_activityDatabaseProvider.DeleteGroupTimesSql(timeTableRule, oldGroupType),
                    new[] { DbQueryParameter.Create("ReportId", reportId), DbQueryParameter.Create("CommonId", oldCommonGroupId) }
                    , cancellationToken)
                    .ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Moves times between common ids within one type. Where both ids already have a row for
        /// the same hour (and day of week), the new row becomes the sum of the two, and those old
        /// rows are deleted. The remaining old rows cannot collide, so they are re-pointed in bulk.
        /// Example: hour 10:00 with old 600 s and new 300 s gives a new row of 900 s, and the old
        /// row is deleted.
        /// </summary>
        private async Task MoveGroupTimesToNewCommonGroupAsync(IDatabaseTransaction transaction, int reportId, byte reportGroupType, int oldCommonGroupId, int newCommonGroupId, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            foreach (var timeTableRule in ActivityReportTimeTableRules.All)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Column layout: 0 is the hour, 1 the old total, 2 the new total, and 3 the day of
                // week, read only when the rule has that column.
                var duplicates = transaction.EnumerateValues(_activityDatabaseProvider.GetGroupTimeDuplicatesSql(timeTableRule, reportGroupType)
                        , DbQueryParameter.Create("ReportId", reportId), DbQueryParameter.Create("OldCommonId", oldCommonGroupId), DbQueryParameter.Create("NewCommonId", newCommonGroupId))
                    .Select(r => new { Hour = r[0].AsDateTime(), DayOfWeek = timeTableRule.ContainsDayOfWeekColumn ? r[3].AsInt32() : (int?)null, OldGroupTotalSeconds = r[1].AsInt32(), NewGroupTotalSeconds = r[2].AsInt32() })
                    .ToArray();
                foreach (var duplicate in duplicates)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // The hour is passed with its Kind reset to Unspecified, keeping the clock
                    // value. Each merge must update exactly one row.
                    var updatedCount = await transaction.ExecuteNonQueryAsync(new[] { _activityDatabaseProvider.UpdateGroupTimeQuery(timeTableRule, reportGroupType, duplicate.OldGroupTotalSeconds + duplicate.NewGroupTotalSeconds, reportId, DateTime.SpecifyKind(duplicate.Hour, DateTimeKind.Unspecified), duplicate.DayOfWeek, newCommonGroupId) }, cancellationToken).ConfigureAwait(false);
                    if (updatedCount != 1)
                        throw new DBConcurrencyException();
                }

                // Grouping by day of week lets each delete carry a single DayOfWeek parameter. For
                // rules without that column the key is null, and that parameter is left out.
                foreach (var duplicatesByDayOfWeek in duplicates.GroupBy(d => d.DayOfWeek))
                {
                    // Hours are deleted in batches of up to 100 parameters per statement. For
                    // example, 250 hours run as batches of 100, 100 and 50.
                    foreach (var duplicateHourBatch in duplicatesByDayOfWeek.Select(d => d.Hour).Batch(100))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // Names restart at Hour0 in every batch, matching the names handed to
                        // DeleteGroupTimesSql.
                        var hourParameters = duplicateHourBatch.Select((h, i) => DbQueryParameter.Create("Hour" + i, h)).ToArray();
                        var deletedCount = await transaction.ExecuteNonQueryAsync(
                            _activityDatabaseProvider.DeleteGroupTimesSql(timeTableRule, reportGroupType, hourParameters.Select(p => p.Name)),
                            hourParameters.AppendItem(DbQueryParameter.Create("ReportId", reportId)).AppendItem(DbQueryParameter.Create("CommonId", oldCommonGroupId))
                                .AppendItem(duplicatesByDayOfWeek.Key == null ? null : DbQueryParameter.Create("DayOfWeek", duplicatesByDayOfWeek.Key)).Where(p => p != null).ToArray()
                            , cancellationToken).ConfigureAwait(false);
                        // Every merged hour must delete exactly one old row, so the count must
                        // equal the batch size.
                        if (deletedCount != duplicateHourBatch.Length)
                            throw new DBConcurrencyException();
                    }
                }

                cancellationToken.ThrowIfCancellationRequested();
                // With the colliding hours gone, all remaining old rows move to the new common id.
                await transaction.ExecuteNonQueryAsync(_activityDatabaseProvider.MoveGroupTimesSql(timeTableRule, reportGroupType), new[] { DbQueryParameter.Create("ReportId", reportId), DbQueryParameter.Create("OldCommonId", oldCommonGroupId), DbQueryParameter.Create("NewCommonId", newCommonGroupId) }, cancellationToken).ConfigureAwait(false);
            }
        }



        /// <summary>
        /// Applies update.GroupTimeDeltas, resolving keys to common ids through GetCommonGroupIds.
        /// </summary>
        private async Task UpdateGroupTimesAsync(IDatabaseTransaction transaction, int reportId, ActivityReportUpdate update, CancellationToken cancellationToken)
        {
            await UpdateGroupTimesAsync(transaction, reportId, update.GroupTimeDeltas, keys => GetCommonGroupIds(transaction, keys, cancellationToken), cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Applies update.GroupListTimeDeltas, resolving keys to common ids through
        /// GetCommonGroupListIds.
        /// </summary>
        private async Task UpdateGroupListTimesAsync(IDatabaseTransaction transaction, int reportId, ActivityReportUpdate update, CancellationToken cancellationToken)
        {
            await UpdateGroupTimesAsync(transaction, reportId, update.GroupListTimeDeltas, keys => GetCommonGroupListIds(transaction, keys, cancellationToken), cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Applies hourly activity time deltas, and a null argument means nothing to do. Deletions
        /// run before insertions, so an insert with the same keys as a deleted row is added only
        /// after the old row is gone.
        /// </summary>
        private async Task UpdateActivityTimesByHourAsync(IDatabaseTransaction transaction, int reportId, ActivityTimeTableDeltas activityTimeTableDeltas, CancellationToken cancellationToken)
        {
            if (activityTimeTableDeltas == null)
                return;
            using (Profiler.Task("UpdateActivityTimesByHourAsync"))
            {
                var insertRows = activityTimeTableDeltas.Inserts.Select(
                    e => new DbRow
                    {
                        { "ReportId", reportId },
                        { "Hour", e.Hour },
                        { "DayOfWeek", e.DayOfWeek },
                        { "CommonId", e.CommonId },
                        { "ActivityId", e.ActivityId },
                        { "TotalSeconds", e.TotalSeconds }
                    })
                    .ToArray();

                // Builds one DELETE per deletion, with index-suffixed parameter names (Hour0,
                // DayOfWeek0, ActivityId0, and so on). This keeps names unique when all queries
                // run together, and they share a single ReportId name.
                var deletionQueries = activityTimeTableDeltas.Deletions.Select(
                    (e, i) => new DbQuery($"DELETE FROM {_activityDatabaseProvider.ActivityTimeTableByHour().Name} WHERE ReportId = @ReportId AND Hour = @Hour{i} AND DayOfWeek = @DayOfWeek{i} AND ActivityId = @ActivityId{i}", DbQueryParameter.Create("ReportId", reportId), DbQueryParameter.Create("Hour" + i, e.Hour), DbQueryParameter.Create("DayOfWeek" + i, e.DayOfWeek), DbQueryParameter.Create("ActivityId" + i, e.ActivityId)))
                    .ToArray();

                if (deletionQueries.Any())
                    using (Profiler.Task("DeleteActivityTimeByHour"))
                    {
                        var deletedRows = await transaction.ExecuteNonQueryAsync(deletionQueries, cancellationToken).ConfigureAwait(false);
                        // Each deletion must remove exactly one row, so the total affected count
                        // must equal the number of queries.
                        if (deletedRows != deletionQueries.Length)
                            throw new DBConcurrencyException($"Invalid number of deletes. Expected {deletionQueries.Length}, but was {deletedRows}.");
                    }
                if (insertRows.Any())
                    using (Profiler.Task("InsertActivityTimeByHour"))
                        await transaction.InsertRowsAsync(_activityDatabaseProvider.ActivityTimeTableByHour(), insertRows, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
