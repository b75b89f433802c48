/*
 * Finds activity report ids from timeline publish keys and prepares common group and group list
 * records for a report update. For each created or updated group it looks up any existing CommonId
 * inside the update's transaction. It also reads common groups and group lists in parameter
 * batches, and adds time deltas to every group time table. UpdateGroupTimesAsync looks up a
 * CommonId for every delta key and fails if one is missing, so common rows must be written before
 * times are added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Shared.Storage.Databases;

namespace Shared.Storage.Reporting.ActivityReport.Sql
{
    public partial class SqlActivityReportDatabase
    {
        /// <summary>
        /// Every report lookup here passes this name, so only reports registered under "Activity"
        /// are ever found or mapped.
        /// </summary>
        private const string ReportName = "Activity";

        /// <summary>The group types that have group times and common groups.</summary>
        private static readonly ReportGroupType[] _groupTimeReportGroupTypes = { ReportGroupType.Application, ReportGroupType.Document, ReportGroupType.WebSite, ReportGroupType.Tag };

        /// <summary>
        /// Loads every report of this name, then keeps those whose publish key appears in the
        /// array. The result maps ReportId to publish key; an empty key array gives an empty map,
        /// and keys with no report add nothing.
        /// </summary>
        private async Task<Dictionary<int, string>> GetTimelinePublishKeysByReportIdsAsync(IDatabaseQueryable queryable, string[] timelinePublishKeys, CancellationToken cancellationToken)
        {
            var reports = await _reportingDatabase.GetReportsAsync(queryable, ReportName, cancellationToken).ConfigureAwait(false);
            return reports
                .Where(r => timelinePublishKeys.Contains(r.Report.TimelinePublishKey))
                .ToDictionary(r => r.ReportId, r => r.Report.TimelinePublishKey);
        }

        /// <summary>
        /// Null when no report of this name has the key; otherwise the id of the single report
        /// returned.
        /// </summary>
        private async Task<int?> GetReportIdAsync(IDatabaseQueryable queryable, string timelinePublishKey, CancellationToken cancellationToken)
        {
            return (await _reportingDatabase.GetReportAsync(queryable, ReportName, timelinePublishKey, cancellationToken).ConfigureAwait(false))?.ReportId;
        }

        /// <summary>
        /// Only the ids of reports found for the keys; unknown keys are skipped, so the result can
        /// be shorter than the input.
        /// </summary>
        private async Task<int[]> GetReportIdsAsync(IDatabaseQueryable queryable, string[] timelinePublishKeys, CancellationToken cancellationToken)
        {
            return (await GetTimelinePublishKeysByReportIdsAsync(queryable, timelinePublishKeys, cancellationToken).ConfigureAwait(false)).Keys.ToArray();
        }

        /// <summary>
        /// Yields a UserId parameter only when Tenant is set and has a user id; otherwise the
        /// sequence is empty. Being an iterator, the check runs each time the result is enumerated.
        /// </summary>
        private IEnumerable<DbQueryParameter> GetTenantParameters()
        {
            if (Tenant?.UserId != null)
            {
                yield return DbQueryParameter.Create("UserId", Tenant.UserId.Value);
            }
        }

        /// <summary>One common group for each common key of the created and updated groups; a CommonId of 0 is one to insert.</summary>
        private IEnumerable<ActivityReportCommonGroup> CreateCommonGroupUpdates(IDatabaseTransaction transaction, Generator.ReportUpdate update, CancellationToken cancellationToken)
        {
            // Only Application, Document, WebSite and Tag groups get common groups. Groups sharing
            // a common key collapse to the last one, and created groups come before updated ones.
            // For example, a created and an updated group with the same type and key hash yield
            // one entry carrying the updated group's values.
            var groups = update.CreateGroups
                .Concat(update.UpdateGroups)
                .Where(g => _groupTimeReportGroupTypes.Contains((ReportGroupType)g.ReportGroupType))
                .GroupBy(g => new ActivityReportCommonKey(g))
                .ToDictionary(g => g.Key, g => g.Last());
            // Keys with no stored common group are absent here, so GetValueOrDefault gives them
            // CommonId 0, the marker for a row to insert.
            var commonIds = GetCommonGroupIds(transaction, groups.Keys.ToArray(), cancellationToken).ToDictionary();
            return groups
                .Select(kv => new ActivityReportCommonGroup(commonIds.GetValueOrDefault(kv.Key), kv.Key, kv.Value.GroupType, kv.Value.Key, kv.Value.Name, kv.Value.Color, kv.Value.Icon16, kv.Value.Icon32, kv.Value.IsBillable))
                .ToArray();
        }

        /// <summary>One common group list for each common key of the created and updated group lists; a CommonId of 0 is one to insert.</summary>
        private ActivityReportCommonGroupList[] CreateCommonGroupListUpdates(IDatabaseTransaction transaction, Generator.ReportUpdate update, CancellationToken cancellationToken)
        {
            // Same merge as for groups: filtered to the group-time types, one entry per common
            // key, and the last of created-then-updated wins.
            var groupLists = update.CreateGroupLists
                .Concat(update.UpdateGroupLists)
                .Where(gl => _groupTimeReportGroupTypes.Contains((ReportGroupType)gl.ReportGroupType))
                .GroupBy(gl => new ActivityReportCommonKey(gl))
                .ToDictionary(g => g.Key, g => g.Last());
            // Keys not yet in the common group list table get CommonId 0 below, marking them for
            // insert.
            var commonIds = GetCommonGroupListIds(transaction, groupLists.Keys.ToArray(), cancellationToken).ToDictionary();
            return groupLists
                .Select(kv => new ActivityReportCommonGroupList(commonIds.GetValueOrDefault(kv.Key), kv.Key, kv.Value.Key, kv.Value.Name, kv.Value.Color, kv.Value.IsBillable))
                .ToArray();
        }

        /// <summary>The common group ids of the keys, read in the transaction, so that common groups it inserted are found; unknown keys are left out.</summary>
        private IEnumerable<KeyValuePair<ActivityReportCommonKey, int>> GetCommonGroupIds(IDatabaseTransaction transaction, ActivityReportCommonKey[] commonKeys, CancellationToken cancellationToken)
        {
            return GetCommonIds(transaction, commonKeys, _activityDatabaseProvider.GetGroupIdByKeyHashSql, cancellationToken);
        }

        /// <summary>
        /// The group list counterpart of GetCommonGroupIds, read through the same transaction and
        /// against the common group list table.
        /// </summary>
        private IEnumerable<KeyValuePair<ActivityReportCommonKey, int>> GetCommonGroupListIds(IDatabaseTransaction transaction, ActivityReportCommonKey[] commonKeys, CancellationToken cancellationToken)
        {
            return GetCommonIds(transaction, commonKeys, _activityDatabaseProvider.GetGroupListIdByKeyHashSql, cancellationToken);
        }

        /// <summary>
        /// Checks cancellation once before the query. Empty input returns early because
        /// KeyHashFilter would join no clauses and leave "where" with nothing after it.
        /// </summary>
        private static KeyValuePair<ActivityReportCommonKey, int>[] GetCommonIds(IDatabaseTransaction transaction, ActivityReportCommonKey[] commonKeys, Func<Dictionary<byte, HashSet<string>>, string> getSql, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!commonKeys.Any())
            {
                return new KeyValuePair<ActivityReportCommonKey, int>[0];
            }

            // Builds one set of hashes per ReportGroupType, so each type becomes one "type and
            // KeyHash in" clause and duplicate hashes collapse. For example, keys (1,"a"), (1,"b")
            // and (4,"c") give {1: {a, b}, 4: {c}}.
            var keyHashesByGroupType = commonKeys
                .GroupBy(k => k.ReportGroupType)
                .ToDictionary(g => g.Key, g => g.Select(k => k.KeyHash).ToHashSet());
            // Rows come back as CommonId, ReportGroupType, KeyHash, in the column order of the
            // key-hash SQL, and are rebuilt into keys. The query runs synchronously on the
            // transaction, and keys with no row are simply absent.
            return transaction.EnumerateValues(getSql(keyHashesByGroupType))
                .Select(r => new KeyValuePair<ActivityReportCommonKey, int>(new ActivityReportCommonKey(r[1].AsByte(), r[2].AsString()), r[0].AsInt32()))
                .ToArray();
        }

        /// <summary>
        /// Lazy: nothing is queried until the result is enumerated, so the queryable must still be
        /// usable then.
        /// </summary>
        private IEnumerable<ActivityReportCommonGroup> EnumerateCommonGroups(IDatabaseQueryable queryable, IEnumerable<int> commonIds)
        {
            return EnumerateByParameters(queryable, commonIds, "CommonId", _activityDatabaseProvider.GetCommonGroupsByIdsSql, CreateCommonGroup);
        }

        /// <summary>
        /// Adds ReportGroupType as an extra parameter to every batch, because key hashes are unique
        /// only within a group type.
        /// </summary>
        private IEnumerable<ActivityReportCommonGroup> EnumerateCommonGroups(IDatabaseQueryable queryable, ReportGroupType reportGroupType, IEnumerable<string> keyHashes)
        {
            return EnumerateByParameters(queryable, keyHashes, "KeyHash", _activityDatabaseProvider.GetCommonGroupsByKeyHashesSql, CreateCommonGroup,
                DbQueryParameter.Create("ReportGroupType", (byte)reportGroupType));
        }

        /// <summary>
        /// Reads group lists by CommonId through the same batching as common groups, with rows
        /// built by ActivityReportCommonGroupList.Create.
        /// </summary>
        private IEnumerable<ActivityReportCommonGroupList> EnumerateCommonGroupLists(IDatabaseQueryable queryable, IEnumerable<int> commonIds)
        {
            return EnumerateByParameters(queryable, commonIds, "CommonId", _activityDatabaseProvider.GetCommonGroupListsByIdsSql, ActivityReportCommonGroupList.Create);
        }

        /// <summary>
        /// Splits the values into batches of up to 100 and runs one query per batch, appending
        /// otherParameters to each. For example, 250 ids give three queries with 100, 100 and 50
        /// parameters. No values means no query and an empty result.
        /// </summary>
        private static IEnumerable<TResult> EnumerateByParameters<TValue, TResult>(IDatabaseQueryable queryable, IEnumerable<TValue> values, string parameterName,
            Func<IEnumerable<string>, string> getSql, Func<object[], TResult> create, params DbQueryParameter[] otherParameters)
        {
            foreach (var batch in values.Batch(100))
            {
                // Indexes restart in every batch, so parameter names run from parameterName0
                // upward within each query.
                var parameters = batch.Select((v, i) => DbQueryParameter.Create(parameterName + i, v)).ToArray();
                foreach (var row in queryable.EnumerateValues(getSql(parameters.Select(p => p.Name)), parameters.Concat(otherParameters).ToArray()))
                {
                    // Rows are yielded as they are read, so a later batch is queried only once the
                    // caller has consumed the earlier rows.
                    yield return create(row);
                }
            }
        }

        /// <summary>
        /// Reads row positions 0 to 9 in the order of CommonGroupColumns: CommonId,
        /// ReportGroupType, KeyHash, GroupType, Key, Name, Color, Icon16, Icon32, IsBillable.
        /// </summary>
        private static ActivityReportCommonGroup CreateCommonGroup(object[] row)
        {
            return new ActivityReportCommonGroup(row[0].AsInt32(), new ActivityReportCommonKey(row[1].AsByte(), row[2].AsString()), row[3].AsString(),
                row[4].AsString(), row[5].AsString(), row[6].AsString(), row[7].AsByteArray(), row[8].AsByteArray(), row[9].AsNullableBoolean());
        }

        /// <summary>Adds each delta's seconds to its group's (or group list's) row of every group time table.</summary>
        private async Task UpdateGroupTimesAsync(IDatabaseTransaction transaction, int reportId, ActivityReportTimeDelta[] deltas,
            Func<ActivityReportCommonKey[], IEnumerable<KeyValuePair<ActivityReportCommonKey, int>>> getCommonIds, CancellationToken cancellationToken)
        {
            // Each distinct key is looked up once. A delta whose key has no common row makes the
            // indexer below throw KeyNotFoundException.
            var commonIds = getCommonIds(deltas.Select(d => d.CommonKey).Distinct().ToArray()).ToDictionary();
            // Builds one upsert per rule per delta, so N deltas and R rules give N×R statements.
            // Each statement adds DeltaSeconds to the row for that rule's period containing the
            // delta's hour.
            var queries = ActivityReportTimeTableRules.All
                .SelectMany(rule => deltas.Select(d => new DbQuery(
                    _activityDatabaseProvider.AddGroupTimeSql(rule, d.CommonKey.ReportGroupType),
                    DbQueryParameter.Create("ReportId", reportId),
                    DbQueryParameter.Create("CommonId", commonIds[d.CommonKey]),
                    DbQueryParameter.Create("Hour", d.Hour.StartDateTime),
                    DbQueryParameter.Create("DeltaSeconds", d.DeltaSeconds))))
                .ToArray();
            // All statements run on the caller's transaction, so they commit or roll back together
            // with the rest of the update.
            await transaction.ExecuteNonQueryAsync(queries, cancellationToken).ConfigureAwait(false);
        }
    }
}
