/*
 * Reads common group lists, common groups and per-report usage and time totals from the activity
 * report SQL database. The lookups by common id or key check a per-tenant cache first and query
 * only the missing entries, writing newly loaded items back to the cache. The usage summary joins
 * three result sets in memory through dictionaries keyed by common group list id and group list
 * id. The time query resolves publish keys to report ids and builds uniquely named hour-range
 * parameters once. It then runs the provider's SQL in batches of 100 report ids, mapping each row
 * with a function chosen by the requested return column.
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
using Shared.Storage.Multitenancy;
using Shared.Storage.Reporting.CommonQueries;
using Shared.Storage.Reporting.ReportQueries;

namespace Shared.Storage.Reporting.ActivityReport.Sql
{
    public partial class SqlActivityReportDatabase : IActivityReportDatabase
    {
        /// <summary>
        /// Builds one summary per row of the time-summary query, translating its common group list
        /// id to a group list id and attaching that list's usage count. Every common group list id
        /// in the time summary must be in the id map, and every mapped group list id must have a
        /// usage count, or the dictionary lookups throw KeyNotFoundException.
        /// </summary>
        public async Task<ActivityReportGroupListUsageSummary[]> GetGroupListUsageSummary(string timelinePublishKey, CancellationToken cancellationToken)
        {
            using (Profiler.Task(nameof(SqlActivityReportDatabase) + "." + nameof(GetGroupListUsageSummary)))
            {
                using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
                {
                    var timelinePublishKeyByReportId = await GetTimelinePublishKeysByReportIdsAsync(connection, new[] { timelinePublishKey }, cancellationToken).ConfigureAwait(false);
                    // An unknown publish key yields zero entries, so it takes this path and
                    // returns an empty array rather than failing on Single below.
                    if (timelinePublishKeyByReportId.Values.Count != 1)
                    {
                        return Enumerable.Empty<ActivityReportGroupListUsageSummary>().ToArray();
                    }

                    // The same ReportId parameter object is passed to all three queries on this
                    // connection.
                    var reportIdParameter = DbQueryParameter.Create("ReportId", timelinePublishKeyByReportId.Keys.Single());

                    // Column 0 is the common group list id and column 1 is the group list id;
                    // ToDictionary throws if a common id appears twice.
                    var commonGroupListIdMap = connection
                        .EnumerateValues(_activityDatabaseProvider.GetCommonGroupListIdMapSql(), reportIdParameter)
                        .Select(r => new
                        {
                            CommonGroupListId = r[0].AsInt32(),
                            GroupListId = r[1].AsInt32(),
                        })
                        .ToDictionary(x => x.CommonGroupListId, x => x.GroupListId);

                    var usageCountByGroupListId = connection
                        .EnumerateValues(_activityDatabaseProvider.GetGroupListUsageCountSql(), reportIdParameter)
                        .Select(r => new
                        {
                            GroupListId = r[0].AsInt32(),
                            UsageCount = r[1].AsInt32(),
                        })
                        .ToDictionary(x => x.GroupListId, x => x.UsageCount);

                    return connection
                        .EnumerateValues(_activityDatabaseProvider.GetCommonGroupListUsageTimeSummarySql(), reportIdParameter)
                        .Select(r => new
                        {
                            CommonGroupListId = r[0].AsInt32(),
                            LastUsed = r[1].AsDateTime(),
                            TotalSeconds = r[2].AsInt64(),
                        })
                        .Select(r =>
                        {
                            // Example: a row with common id 7 whose map entry is 12 and whose
                            // usage count for 12 is 3 becomes a summary for group list 12 with
                            // usage count 3.
                            var groupListId = commonGroupListIdMap[r.CommonGroupListId];
                            var usageCount = usageCountByGroupListId[groupListId];
                            return new ActivityReportGroupListUsageSummary(groupListId, r.TotalSeconds, r.LastUsed, usageCount);
                        })
                        .ToArray();
                }
            }
        }

        /// <summary>
        /// Passes a single key prefix to the private GetCommonGroupLists on a fresh connection;
        /// this overload does not read or fill the cache.
        /// </summary>
        public async Task<ActivityReportCommonGroupList[]> GetCommonGroupListsAsync(ReportGroupType reportGroupType, string keyStart, CancellationToken cancellationToken)
        {
            using (Profiler.Task(nameof(SqlActivityReportDatabase) + "." + nameof(GetCommonGroupLists) + " (reportGroupType)"))
            {
                using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
                {
                    return GetCommonGroupLists(connection, reportGroupType, new[] { keyStart });
                }
            }
        }

        /// <summary>
        /// Returns at most one list per distinct common id, taken from the cache or the database;
        /// ids found in neither are simply absent from the result.
        /// </summary>
        public async Task<ActivityReportCommonGroupList[]> GetCommonGroupListsAsync(IEnumerable<int> commonIds, CancellationToken cancellationToken)
        {
            using (Profiler.Task(nameof(SqlActivityReportDatabase) + "." + nameof(GetCommonGroupLists) + " (commonIds)"))
            {
                if (commonIds == null)
                {
                    throw new ArgumentNullException(nameof(commonIds));
                }

                var notCachedCommonIds = new List<int>();
                var groupLists = new Dictionary<int, ActivityReportCommonGroupList>();
                // Distinct keeps duplicate input ids from reaching Dictionary.Add, which would
                // throw on a repeated key.
                foreach (int commonId in commonIds.Distinct())
                {
                    var cachedGroupList = _activityReportCache.GetCommonGroupListByCommonId(Tenant, commonId);
                    if (cachedGroupList == null)
                    {
                        notCachedCommonIds.Add(commonId);
                    }
                    else
                    {
                        groupLists.Add(cachedGroupList.CommonId, cachedGroupList);
                    }
                }

                // The connection is opened even when every id was served from the cache.
                using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
                {
                    // The ContainsKey check means only lists not already held are added and
                    // cached, and a duplicate id in the database rows is ignored instead of
                    // throwing.
                    EnumerateCommonGroupLists(connection, notCachedCommonIds).ToArray().Each(groupList =>
                    {
                        if (!groupLists.ContainsKey(groupList.CommonId))
                        {
                            groupLists.Add(groupList.CommonId, groupList);
                            _activityReportCache.UpdateCommonGroupList(Tenant, groupList);
                        }
                    });

                    return groupLists.Values.ToArray();
                }
            }
        }

        /// <summary>
        /// Same cache-then-database flow as the common group list lookup, but for single common
        /// groups keyed by common id.
        /// </summary>
        public async Task<ActivityReportCommonGroup[]> GetCommonGroupsAsync(IEnumerable<int> commonIds, CancellationToken cancellationToken)
        {
            using (Profiler.Task(nameof(SqlActivityReportDatabase) + ".GetCommonGroups (commonIds)"))
            {
                if (commonIds == null)
                {
                    throw new ArgumentNullException(nameof(commonIds));
                }

                var notCachedCommonIds = new List<int>();
                var groups = new Dictionary<int, ActivityReportCommonGroup>();
                foreach (int commonId in commonIds.Distinct())
                {
                    var cachedGroup = _activityReportCache.GetCommonGroupByCommonId(Tenant, commonId);
                    if (cachedGroup == null)
                    {
                        notCachedCommonIds.Add(commonId);
                    }
                    else
                    {
                        groups.Add(cachedGroup.CommonId, cachedGroup);
                    }
                }

                using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
                {
                    EnumerateCommonGroups(connection, notCachedCommonIds).ToArray().Each(group =>
                    {
                        if (!groups.ContainsKey(group.CommonId))
                        {
                            groups.Add(group.CommonId, group);
                            _activityReportCache.UpdateCommonGroup(Tenant, group);
                        }
                    });

                    return groups.Values.ToArray();
                }
            }
        }

        /// <summary>
        /// Looks up groups by key hash rather than by raw key, so the returned dictionary holds one
        /// group per distinct hash. Two input keys that hash alike collapse into a single entry.
        /// </summary>
        public async Task<ActivityReportCommonGroup[]> GetCommonGroupsAsync(ReportGroupType groupType, IEnumerable<string> keys, CancellationToken cancellationToken)
        {
            using (Profiler.Task(nameof(SqlActivityReportDatabase) + ".GetCommonGroups (groupType)"))
            {
                if (keys == null)
                {
                    throw new ArgumentNullException(nameof(keys));
                }

                var notCachedKeyHashes = new List<string>();
                var groups = new Dictionary<string, ActivityReportCommonGroup>();
                // Each key is hashed with ReportHelper.CreateKeyHash before both the cache lookup
                // and deduplication.
                foreach (string keyHash in keys.Select(ReportHelper.CreateKeyHash).Distinct())
                {
                    var cachedGroup = _activityReportCache.GetCommonGroupByKeyHash(Tenant, keyHash);
                    if (cachedGroup == null)
                    {
                        notCachedKeyHashes.Add(keyHash);
                    }
                    else
                    {
                        groups.Add(keyHash, cachedGroup);
                    }
                }

                using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
                {
                    EnumerateCommonGroups(connection, groupType, notCachedKeyHashes).ToArray().Each(group =>
                    {
                        // Database rows are matched by their CommonKey.KeyHash, the same value
                        // used as the dictionary key for cached entries.
                        if (!groups.ContainsKey(group.CommonKey.KeyHash))
                        {
                            groups.Add(group.CommonKey.KeyHash, group);
                            _activityReportCache.UpdateCommonGroup(Tenant, group);
                        }
                    });

                    return groups.Values.ToArray();
                }
            }
        }

        /// <summary>
        /// Sums time per report and common id over the date range, filtered by hours of day and
        /// days of week. The result is optionally split by publish key, hour of day or date
        /// according to returnColumn.
        /// </summary>
        public async Task<QueryTimeRow[]> GetQueryTimesAsync(string[] timelinePublishKeys, int[] commonIds, Date fromDate, Date toDate, int[] hoursOfDay, DayOfWeek[] daysOfWeek, int dayStartShift, QueryTimeColumn returnColumn, CancellationToken cancellationToken)
        {
            using (Profiler.Task(nameof(SqlActivityReportDatabase) + ".GetQueryTimes"))
            {
                var result = new List<QueryTimeRow>();

                // A null commonIds passes this check and is handed to the SQL builder unchanged,
                // while an empty array returns no rows; a null timelinePublishKeys throws from
                // Any.
                if (!timelinePublishKeys.Any() || commonIds?.Length == 0)
                {
                    return new QueryTimeRow[]{};
                }

                // Per-hour tables are needed whenever the day or hour filter narrows the data or
                // the result is grouped by hour or date. Example: all days, all hours and a
                // TimelinePublishKey column give false.
                bool tablesByHour = !daysOfWeek.IsAllDaysOfWeek() || !hoursOfDay.IsAllHoursOfDay() || returnColumn is QueryTimeColumn.HourOfDay or QueryTimeColumn.Date;

                // Computed once before the batch loop, since every batch uses the same date range.
                var hourQueryByTable = _commonReportingQueries.GetHourQueryByTable(fromDate, toDate, tablesByHour, dayStartShift);
                var selectAndGroupByColumns = GetSelectAndGroupByColumns(returnColumn);

                using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
                {
                    var timelinePublishKeyByReportId = await GetTimelinePublishKeysByReportIdsAsync(connection, timelinePublishKeys, cancellationToken).ConfigureAwait(false);

                    // The row mapper turns report ids back into publish keys through the
                    // dictionary resolved just above.
                    var createQueryTimeRow = GetCreateQueryTimeRowFunc(returnColumn, id => timelinePublishKeyByReportId[id]);

                    // Rewrite hour query by table parameter to create unique parameter names
                    var hourQueryByTableWithParameters = GetHourQueryByTableWithParameters(hourQueryByTable);

                    // Split requests to limit pressure on database server
                    foreach (int[] reportIds in timelinePublishKeyByReportId.Keys.Batch(100))
                    {
                        using (Profiler.Task("GetQueryTimesSql"))
                        {
                            // Item1 is the extra select expression (null when none) and Item2 is
                            // the group-by column name from GetSelectAndGroupByColumns.
                            var sql = _activityDatabaseProvider.GetQueryTimesSql(reportIds, selectAndGroupByColumns.Item1, selectAndGroupByColumns.Item2, hourQueryByTableWithParameters.Item1, commonIds, hoursOfDay, daysOfWeek, dayStartShift);
                            // Every batch reuses the same hour-range parameter array; rows from
                            // all batches are appended to one list.
                            connection.EnumerateValues(sql, hourQueryByTableWithParameters.Item2)
                                .Each(r => result.Add(createQueryTimeRow(r)));
                        }
                    }

                    return result.ToArray();
                }
            }
        }

        /// <summary>
        /// Builds one LIKE parameter per prefix, named KeyStart0, KeyStart1 and so on, each holding
        /// the upper-cased prefix followed by "%". The user-specific SQL is chosen when the tenant
        /// has a UserId. Tenant parameters and the group type as a byte are appended. Returned rows
        /// are kept only if their key starts with one of the original prefixes, ignoring case.
        /// </summary>
        private ActivityReportCommonGroupList[] GetCommonGroupLists(IDatabaseQueryable queryable, ReportGroupType reportGroupType, string[] keyStarts)
        {
            var keyParameters = keyStarts
                .Select((ks, i) => DbQueryParameter.Create($"KeyStart{i}", ks.ToUpperKey() + "%"))
                .ToArray();

            string sql = Tenant?.UserId != null
                ? _activityDatabaseProvider.GetUserCommonGroupListSql(keyParameters.Select(p => p.Name))
                : _activityDatabaseProvider.GetCommonGroupListSql(keyParameters.Select(p => p.Name));

            return queryable.EnumerateValues(
                sql,
                keyParameters
                    .Concat(GetTenantParameters())
                    .AppendItem(DbQueryParameter.Create("ReportGroupType", (byte)reportGroupType))
                    .ToArray())
                .Select(ActivityReportCommonGroupList.Create)
                .Where(g => keyStarts.Any(keyStart => g.Key.StartsWith(keyStart, StringComparison.OrdinalIgnoreCase)))
                .ToArray();
        }

        /// <summary>
        /// Null and TimelinePublishKey add no select column and group by ReportId. HourOfDay
        /// selects the provider's hour expression, and Date selects a date expression built from
        /// the Hour column aliased as Date; both of these group by the name Date.
        /// </summary>
        private Tuple<string, string> GetSelectAndGroupByColumns(QueryTimeColumn returnColumn)
        {
            if (returnColumn is null or QueryTimeColumn.TimelinePublishKey)
            {
                return new Tuple<string, string>(null, "ReportId");
            }
            if (returnColumn is QueryTimeColumn.HourOfDay hourOfDay)
            {
                return Tuple.Create(_activityDatabaseProvider.GetHourOfDayColumnSql(hourOfDay.ShiftDayStart), nameof(QueryTimeColumn.Date));
            }
            if (returnColumn is QueryTimeColumn.Date date)
            {
                return Tuple.Create(_activityDatabaseProvider.GetDateSql("Hour", date.DateType, date.FirstDayOfWeek, date.ShiftDayStart) + " " + nameof(QueryTimeColumn.Date), nameof(QueryTimeColumn.Date));
            }

            // Any other QueryTimeColumn subtype is rejected here, and GetCreateQueryTimeRowFunc
            // rejects it the same way.
            throw new ArgumentOutOfRangeException(nameof(returnColumn), returnColumn.GetType(), @"Unknown QueryTimeColumn type");
        }

        /// <summary>
        /// Every mapper passes row[1] then row[0] as the first two constructor arguments. Column 2
        /// is read only when a return column is set: as a report id turned into a publish key, as
        /// an hour number, or as a date.
        /// </summary>
        private Func<object[],QueryTimeRow> GetCreateQueryTimeRowFunc(QueryTimeColumn returnColumn, Func<int, string> getTimelinePublishKeyByReportId)
        {
            if (returnColumn is null)
            {
                return row => new QueryTimeRow(row[1].AsInt32(), row[0].AsInt32(), null, null, null);
            }
            if (returnColumn is QueryTimeColumn.TimelinePublishKey)
            {
                return row => new QueryTimeRow(row[1].AsInt32(), row[0].AsInt32(), getTimelinePublishKeyByReportId(row[2].AsInt32()), null, null);
            }
            if (returnColumn is QueryTimeColumn.HourOfDay)
            {
                return row => new QueryTimeRow(row[1].AsInt32(), row[0].AsInt32(), null, row[2].AsInt32(), null);
            }

            if (returnColumn is QueryTimeColumn.Date)
            {
                return row => new QueryTimeRow(row[1].AsInt32(), row[0].AsInt32(), null, null, row[2].AsDateTime());
            }

            throw new ArgumentOutOfRangeException(nameof(returnColumn), returnColumn.GetType(), @"Unknown QueryTimeColumn type");
        }

        /// <summary>
        /// Gives each hour range its own parameter names, from{i}_{j} and to{i}_{j}, where i is the
        /// table's position and j the range's position. Example: the first range of the second
        /// table gets from1_0 and to1_0. Open bounds produce a null in the tuple instead of a
        /// parameter.
        /// </summary>
        private Tuple<Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]>, DbQueryParameter[]> GetHourQueryByTableWithParameters(Dictionary<TableHourQueryKey, TableHourQuery[]> hourQueryByTable)
        {
            var updatedHourQueryByTable = hourQueryByTable
                .Select((k, i) => new
                {
                    key = k.Key,
                    parameters = k.Value
                        .Select((v, j) => Tuple.Create(
                            v.From.HasValue ? DbQueryParameter.Create($"from{i}_{j}", v.From.Value.StartDateTime): null,
                            v.To.HasValue ? DbQueryParameter.Create($"to{i}_{j}", v.To.Value.StartDateTime) : null)
                        )
                })
                .ToDictionary(x => x.key, x => x.parameters.ToArray());

            // Flattens all from and to parameters into one array for the query, dropping the nulls
            // left by open bounds.
            var parameters = updatedHourQueryByTable.SelectMany(x => x.Value.SelectMany(v => new[] { v.Item1, v.Item2 })).Where(p => p != null).ToArray();

            return Tuple.Create(updatedHourQueryByTable, parameters);
        }
    }
}
