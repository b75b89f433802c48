/*
 * Reads activity-report totals by report group and applies activity changes inside a transaction.
 * Each read method opens a connection and resolves timeline publish keys to report ids. It then
 * splits the ids into batches of 50, runs provider-built SQL for each batch with the hour-query
 * parameters, and merges the rows in memory. Common group and group-list ids come from a
 * per-tenant cache first; the database is queried only for the keys the cache misses, and loaded
 * ids are written back to the cache. UpdateActivitiesAsync runs deletes, updates, inserts, renames
 * and common-id reassignments in that order on a caller-supplied transaction.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Json;
using Oblatix.ManicTime.Shared.Profiling;
using JetBrains.Annotations;
using Newtonsoft.Json;
using Shared.Storage.Annotations;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;
using Shared.Storage.Helpers;
using Shared.Storage.Multitenancy;
using Shared.Storage.Reporting.CommonQueries;
using Shared.Storage.Reporting.ReportQueries;
using Shared.Storage.Representations;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Reporting.ActivityReport.Sql
{
  public partial class SqlActivityReportDatabase : IActivityReportDatabase
  {
    /// <summary>
    /// Adds the scalar seconds returned for each batch of report ids and converts the sum to hours.
    /// For example, batches returning 5400 and null give 5400 / 3600 = 1.5 hours.
    /// </summary>
    [NotNull]
    public async Task<double> GetGroupTotalHoursAsync([NotNull] string[] timelinePublishKeys, ReportGroupType reportGroupType, [NotNull] Dictionary<TableHourQueryKey, TableHourQuery[]> hourQueryByTable, [NotNull] DayOfWeek[] daysOfWeek, [NotNull] int[] hoursOfDay, int dayStartShift, CancellationToken cancellationToken)
    {
      using (Profiler.Task("SqlActivityReportDatabase.GetGroupTotalHours"))
      {
        long totalSeconds = 0;

        using (IDatabaseConnection databaseConnection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
        {
          int[] reportIds = await GetReportIdsAsync(databaseConnection, timelinePublishKeys, cancellationToken).ConfigureAwait(false);
          // The parameterized dictionary and its parameter array are built by a single call inside
          // the loop, so each batch's SQL and the parameters bound to it always come from the same
          // call.
          foreach (int[] reportIdsBatch in reportIds.Batch(50))
          {
            (Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> parameterizedHourQueryByTable, DbQueryParameter[] hourQueryParameters) = GetHourQueryByTableWithParameters(hourQueryByTable);

            using (Profiler.Task("GetTotalHoursSql"))
            {
              object totalSecondsObj = await databaseConnection.ExecuteScalarAsync(
                _activityDatabaseProvider.GetTotalHoursSql(reportIdsBatch, (byte)reportGroupType, parameterizedHourQueryByTable, daysOfWeek, hoursOfDay, dayStartShift), hourQueryParameters, cancellationToken);

              // A null scalar from a batch adds nothing, so a batch with no matching data counts
              // as zero seconds.
              totalSeconds += totalSecondsObj.AsNullableInt64() ?? 0;
            }
          }
        }

        // Dividing by 3600d keeps the fraction: 5400 seconds gives 1.5, not 1.
        return totalSeconds / 3600d;
      }
    }

    /// <summary>
    /// Returns total hours per common group id, merged across all report-id batches. maxResultCount
    /// limits each batch's SQL and is applied again after merging, so the final top list is ranked
    /// on the combined totals.
    /// </summary>
    [NotNull]
    public async Task<Dictionary<int, double>> GetTopGroupsTotalHoursByKeyAsync([NotNull] string[] timelinePublishKeys, ReportGroupType reportGroupType, [MaybeNull] int? maxResultCount, [NotNull] Dictionary<TableHourQueryKey, TableHourQuery[]> hourQueryByTable, [NotNull] DayOfWeek[] daysOfWeek, [NotNull] int[] hoursOfDay, int dayStartShift, CancellationToken cancellationToken)
    {
      using (Profiler.Task("SqlActivityReportDatabase.GetTopGroupsTotalHoursByKey"))
      {
        // The pairs go into a list rather than a dictionary because the same common id can come
        // back from more than one batch, and Dictionary.Add would throw on the second occurrence.
        List<KeyValuePair<int, long>> totalSecondsByCommonId = new List<KeyValuePair<int, long>>();
        using (IDatabaseConnection databaseConnection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
        {
          int[] reportIds = await GetReportIdsAsync(databaseConnection, timelinePublishKeys, cancellationToken).ConfigureAwait(false);
          foreach (int[] reportIdsBatch in reportIds.Batch(50))
          {
            (Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> parameterizedHourQueryByTable, DbQueryParameter[] hourQueryParameters) = GetHourQueryByTableWithParameters(hourQueryByTable);

            using (Profiler.Task("GetTopGroupsSql"))
            {
              // Column 0 of each row is the common group id and column 1 is its total seconds in
              // this batch.
              databaseConnection.EnumerateValues(
                _activityDatabaseProvider.GetTopGroupsSql(reportIdsBatch, (byte)reportGroupType, maxResultCount,
                  parameterizedHourQueryByTable, daysOfWeek, hoursOfDay, dayStartShift), hourQueryParameters)
                .Each(r => totalSecondsByCommonId.Add(new KeyValuePair<int, long>(r[0].AsInt32(), r[1].AsInt64())));
            }
          }
        }

        // Rows for the same common id are summed across batches and then ordered by hours, highest
        // first. For example, id 7 with 3600 seconds in one batch and 1800 in another gives 1.5
        // hours.
        var totalHoursByCommonId = totalSecondsByCommonId.GroupBy(p => p.Key, p => p.Value / 3600d).Select(g => new
        {
          CommonId = g.Key,
          TotalHours = g.Sum()
        }).OrderByDescending(g => g.TotalHours).ToArray();

        // With no limit every merged group is returned. A limit of 0 gives an empty dictionary.
        if (maxResultCount != null)
        {
          totalHoursByCommonId = totalHoursByCommonId.OrderByDescending(g => g.TotalHours).Take(maxResultCount.Value).ToArray();
        }

        // The keys are unique after grouping, so ToDictionary cannot meet a duplicate.
        return totalHoursByCommonId.ToDictionary(g => g.CommonId, g => g.TotalHours);
      }
    }

    /// <summary>
    /// Passes the group-id cache getter, the cache updater and the group SQL builder to the shared
    /// lookup helper. The connection opened here stays open until the helper returns, and the
    /// helper opens its own connection when it has to query.
    /// </summary>
    [ItemNotNull]
    public async Task<Dictionary<ActivityReportCommonKey, int>> GetCommonGroupIdsAsync([NotNull] IEnumerable<ActivityReportCommonKey> commonKeys, CancellationToken cancellationToken)
    {
      using (await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
      {
        return await GetCommonGroupIdsOrCommonGroupListIdsAsync(commonKeys, (tenant, commonKey) => CommonIdProvider.GetCommonGroupId(tenant, commonKey.ReportGroupType, commonKey.KeyHash), CommonIdProvider.UpdateCommonGroupIdCommon,
          notCachedKeyHashesByGroupType => _activityDatabaseProvider.GetGroupIdByKeyHashSql(notCachedKeyHashesByGroupType), cancellationToken).ConfigureAwait(false);
      }
    }

    /// <summary>
    /// Same flow as GetCommonGroupIdsAsync, but it uses the group-list cache accessors and the
    /// group-list SQL.
    /// </summary>
    [ItemNotNull]
    public async Task<Dictionary<ActivityReportCommonKey, int>> GetCommonGroupListIdsAsync([NotNull] IEnumerable<ActivityReportCommonKey> commonKeys, CancellationToken cancellationToken)
    {
      using (await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
      {
        return await GetCommonGroupIdsOrCommonGroupListIdsAsync(commonKeys, (tenant, commonKey) => CommonIdProvider.GetCommonGroupListId(tenant, commonKey.ReportGroupType, commonKey.KeyHash), CommonIdProvider.UpdateCommonGroupListIdCommon,
          notCachedKeyHashesByGroupType => _activityDatabaseProvider.GetGroupListIdByKeyHashSql(notCachedKeyHashesByGroupType), cancellationToken).ConfigureAwait(false);
      }
    }

    /// <summary>
    /// Returns total seconds keyed by timeline publish key instead of report id. It maps each
    /// returned report id back through the dictionary loaded from the keys.
    /// </summary>
    [ItemNotNull]
    public async Task<Dictionary<string, int>> GetTotalSecondsByTimelinePublishKeysAsync([NotNull] string[] timelinePublishKeys, [CanBeNull] int[] commonGroupIds, ReportGroupType reportGroupType, [NotNull] Dictionary<TableHourQueryKey, TableHourQuery[]> hourQueryByTable, [NotNull] DayOfWeek[] daysOfWeek, [NotNull] int[] hoursOfDay, int dayStartShift, CancellationToken cancellationToken)
    {
      using (Profiler.Task("SqlActivityReportDatabase.GetTotalSecondsByTimelinePublishKeys"))
      {
        Dictionary<string, int> result = new Dictionary<string, int>();
        // commonGroupIds?.Any() == false is true only for a non-null empty array. A null array
        // yields null, which is not false, so the query still runs and null is passed on to the
        // SQL builder.
        if (!timelinePublishKeys.Any() || commonGroupIds?.Any() == false)
        {
          return result;
        }

        using (IDatabaseConnection databaseConnection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
        {
          // This map both supplies the report ids to batch and turns each result row's report id
          // back into its publish key.
          Dictionary<int, string> timelinePublishKeyByReportId = await GetTimelinePublishKeysByReportIdsAsync(databaseConnection, timelinePublishKeys, cancellationToken).ConfigureAwait(false);

          (Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> parameterizedHourQueryByTable, DbQueryParameter[] hourQueryParameters) = GetHourQueryByTableWithParameters(hourQueryByTable);

          foreach (int[] reportIdsBatch in timelinePublishKeyByReportId.Keys.Batch(50))
          {
            string sql = _activityDatabaseProvider.GetTotalSecondsByReportIdsSql(reportIdsBatch, commonGroupIds, (byte)reportGroupType, parameterizedHourQueryByTable, daysOfWeek, hoursOfDay, dayStartShift);
            // Column 0 is the report id and column 1 the seconds. result.Add throws if one publish
            // key receives a second row, whether in the same batch or a later one.
            databaseConnection.EnumerateValues(sql, hourQueryParameters).Each(r => result.Add(timelinePublishKeyByReportId[r[0].AsInt32()], r[1].AsInt32()));
          }
        }

        return result;
      }
    }

    /// <summary>
    /// Returns one row per timeline and hour. The timeline comes from the report id in column 0,
    /// the hour from the date-time in column 1 and the seconds from column 2.
    /// </summary>
    [ItemNotNull]
    public async Task<TimelineHourDbView[]> GetTotalSecondsByTimelineHourAsync([NotNull] string[] timelinePublishKeys, [CanBeNull] int[] commonGroupIds, ReportGroupType reportGroupType, [NotNull] Dictionary<TableHourQueryKey, TableHourQuery[]> hourQueryByTable, CancellationToken cancellationToken)
    {
      using (Profiler.Task("SqlActivityReportDatabase.GetTotalSecondsByTimelineHour"))
      {
        List<TimelineHourDbView> result = new List<TimelineHourDbView>();
        using (IDatabaseConnection databaseConnection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
        {
          Dictionary<int, string> timelinePublishKeyByReportId = await GetTimelinePublishKeysByReportIdsAsync(databaseConnection, timelinePublishKeys, cancellationToken).ConfigureAwait(false);
          (Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> parameterizedHourQueryByTable, DbQueryParameter[] hourQueryParameters) = GetHourQueryByTableWithParameters(hourQueryByTable);

          foreach (int[] reportIdsBatch in timelinePublishKeyByReportId.Keys.Batch(50))
          {
            // Rows from every batch are appended as returned. Each batch holds different report
            // ids, so the batches do not overlap by timeline.
            databaseConnection.EnumerateValues(_activityDatabaseProvider.GetTotalSecondsByReportHourSql(reportIdsBatch, commonGroupIds, (byte)reportGroupType, parameterizedHourQueryByTable), hourQueryParameters)
              .Each(r => result.Add(new TimelineHourDbView(timelinePublishKeyByReportId[r[0].AsInt32()], new Hour(r[1].AsDateTime()), r[2].AsInt32())));
          }
        }

        return result.ToArray();
      }
    }

    /// <summary>
    /// Returns per-day totals with the day bucketing set by dateType, firstDayOfWeek, hoursOfDay
    /// and dayStartShift inside the provider SQL. It returns an empty array only when
    /// commonGroupIds is non-null and empty.
    /// </summary>
    [ItemNotNull]
    public async Task<TimelineDayDbView[]> GetTotalSecondsByGroupDayAsync([NotNull] string[] timelinePublishKeys, [CanBeNull] int[] commonGroupIds, ReportGroupType reportGroupType, [NotNull] Dictionary<TableHourQueryKey, TableHourQuery[]> hourQueryByTable, GroupByTime dateType,
      DayOfWeek firstDayOfWeek, [NotNull] int[] hoursOfDay, int dayStartShift, CancellationToken cancellationToken)
    {
      using (Profiler.Task("SqlActivityReportDatabase.GetTotalSecondsByGroupDay"))
      {
        List<TimelineDayDbView> result = new List<TimelineDayDbView>();
        if (commonGroupIds?.Any() == false)
        {
          return result.ToArray();
        }

        using (IDatabaseConnection databaseConnection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
        {
          int[] reportIds = await GetReportIdsAsync(databaseConnection, timelinePublishKeys, cancellationToken).ConfigureAwait(false);
          (Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> parameterizedHourQueryByTable, DbQueryParameter[] hourQueryParameters) = GetHourQueryByTableWithParameters(hourQueryByTable);

          foreach (int[] reportIdsBatch in reportIds.Batch(50))
          {
            // Each row gives an int from column 0, a date from column 1 and seconds from column 2.
            // Rows are appended without merging across batches, so the same int and date can
            // appear once per batch.
            databaseConnection.EnumerateValues(_activityDatabaseProvider.GetTotalSecondsByReportDaySql(reportIdsBatch, commonGroupIds, (byte)reportGroupType, parameterizedHourQueryByTable, dateType, firstDayOfWeek, hoursOfDay, dayStartShift), hourQueryParameters)
              .Each(r => result.Add(new TimelineDayDbView(r[0].AsInt32(), new Date(r[1].AsDateTime()), r[2].AsInt32())));
          }
        }

        return result.ToArray();
      }
    }

    /// <summary>
    /// Resolves each distinct key to an id using getFromCache for the current Tenant. Misses are
    /// grouped by report group type, fetched with one SQL query built by getSql, and each loaded id
    /// is stored through updateCache. Keys found neither in the cache nor in the database are left
    /// out of the result.
    /// </summary>
    [ItemNotNull]
    private async Task<Dictionary<ActivityReportCommonKey, int>> GetCommonGroupIdsOrCommonGroupListIdsAsync([NotNull] IEnumerable<ActivityReportCommonKey> commonKeys, [NotNull][InstantHandle] Func<Tenant, ActivityReportCommonKey, int?> getFromCache,
      [NotNull][InstantHandle] Action<Tenant, ActivityReportCommonKey, int> updateCache, [NotNull][InstantHandle] Func<Dictionary<byte, HashSet<string>>, string> getSql, CancellationToken cancellationToken)
    {
      var commonIds = new Dictionary<ActivityReportCommonKey, int>();

      var notCachedKeyHashesByGroupType = new Dictionary<byte, HashSet<string>>();
      // Distinct drops repeated keys, so commonIds.Add below cannot be called twice for the same
      // key within this loop.
      foreach (ActivityReportCommonKey reportCommonKey in commonKeys.Distinct())
      {
        int? cachedCommonId = getFromCache(Tenant, reportCommonKey);
        if (cachedCommonId != null)
        {
          commonIds.Add(reportCommonKey, cachedCommonId.Value);
        }
        else
        {
          // Missed key hashes are grouped by group type, since a hash is only meaningful together
          // with its type when the SQL is built.
          if (!notCachedKeyHashesByGroupType.TryGetValue(reportCommonKey.ReportGroupType, out HashSet<string> notCachedKeyHashes))
          {
            notCachedKeyHashes = new HashSet<string>();
            notCachedKeyHashesByGroupType.Add(reportCommonKey.ReportGroupType, notCachedKeyHashes);
          }

          notCachedKeyHashes.Add(reportCommonKey.KeyHash);
        }
      }

      // When every key is cached, no database connection is opened.
      if (notCachedKeyHashesByGroupType.Count == 0)
      {
        return commonIds;
      }

      using (IDatabaseConnection databaseConnection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
      {
        // Tenant parameters are the only parameters bound, so the key hashes must be embedded in
        // the SQL that getSql builds.
        DbQueryParameter[] tenantParameters = GetTenantParameters().ToArray();

        foreach (object[] row in databaseConnection.EnumerateValues(getSql(notCachedKeyHashesByGroupType), tenantParameters))
        {
          // Column 0 is the id, column 1 the group type and column 2 the key hash. A non-string
          // hash becomes null through the as cast.
          var loadedCommonKey = new ActivityReportCommonKey(row[1].AsByte(), row[2] as string);
          // If the database returns more than one row for the same key, the first id wins and the
          // cache is updated only once.
          if (!commonIds.ContainsKey(loadedCommonKey))
          {
            int commonId = row[0].AsInt32();
            commonIds.Add(loadedCommonKey, commonId);
            updateCache(Tenant, loadedCommonKey, commonId);
          }
        }
      }

      return commonIds;
    }

    /// <summary>
    /// Applies one report's activity changes on the given transaction. Each delete and update must
    /// affect exactly one row, or the method throws DBConcurrencyException before any later step
    /// runs.
    /// </summary>
    private async Task UpdateActivitiesAsync(IDatabaseTransaction transaction, int reportId, ActivityReportUpdate update, CancellationToken cancellationToken)
    {
      using (Profiler.Task("UpdateActivitiesAsync"))
      {
        cancellationToken.ThrowIfCancellationRequested();
        if (update.DeleteActivityIds.Any())
        {
          using (Profiler.Task("Delete"))
          {
            foreach (int deleteActivityId in update.DeleteActivityIds)
            {
              cancellationToken.ThrowIfCancellationRequested();
              // The delete runs with CancellationToken.None, so cancellation is honoured only by
              // the check before each delete and never stops a delete that has already started.
              int affectedRows = await transaction.ExecuteNonQueryAsync(_activityDatabaseProvider.DeleteActivitySql(),
                new[]
                {
                  DbQueryParameter.Create("ReportId", reportId),
                  DbQueryParameter.Create("ActivityId", deleteActivityId)
                },
                CancellationToken.None).ConfigureAwait(false);

              // Zero affected rows means the activity was not found for this report, and more than
              // one means the report and activity ids matched several rows. Both throw.
              if (affectedRows != 1)
              {
                throw new DBConcurrencyException();
              }
            }
          }
        }

        if (update.UpdateActivities.Any())
        {
          using (Profiler.Task("Update"))
          {
            foreach (ActivityReportActivity activity in update.UpdateActivities)
            {
              cancellationToken.ThrowIfCancellationRequested();
              // The update also requires exactly one affected row and takes the same exception
              // path as the delete.
              int affectedRows = await transaction.ExecuteNonQueryAsync(_activityDatabaseProvider.UpdateActivitySql(), CreateActivityQueryParameters(reportId, activity), cancellationToken).ConfigureAwait(false);
              if (affectedRows != 1)
              {
                throw new DBConcurrencyException();
              }
            }
          }
        }

        if (update.CreateActivities.Any())
        {
          using (Profiler.Task("Create"))
          {
            // Each start and end time is stored twice, once as its local clock time and once
            // shifted by the offset. For example, 10:00 +02:00 is stored as 10:00 and 08:00. Other
            // is stored as JSON.
            var dbRows = update.CreateActivities.Select(a => DbRow.Create(reportId, a.ActivityId, a.Name, a.GroupId, a.CommonGroupId, a.GroupListId, a.CommonGroupListId, a.IsActive, a.IsBillable, a.StartTime.DateTime,
              a.StartTime.DateTime.Subtract(a.StartTime.Offset), a.EndTime.DateTime, a.EndTime.DateTime.Subtract(a.EndTime.Offset), a.Notes, a.RelatedActivityId, a.SourceId, a.CurrentChangeId.Sequence,
              a.CurrentChangeId.RandomValue, JsonConvert.SerializeObject(a.Other, JsonSettings.Default))).ToArray();
            // The new rows are written in one bulk insert rather than one statement per activity.
            await transaction.InsertRowsAsync(_activityDatabaseProvider.ActivityTable, dbRows, cancellationToken).ConfigureAwait(false);
          }
        }

        // Activity names and billable flags are rewritten from group lists only when the update
        // asks for it and group lists actually changed. Affected-row counts are not checked here.
        if (update.UpdateActivityNamesWithGroupListNames && update.ReportUpdate.UpdateGroupLists.Any())
        {
          using (Profiler.Task("UpdateActivityNamesWithGroupListNames"))
          {
            foreach (ReportGroupList updateGroupList in update.ReportUpdate.UpdateGroupLists)
            {
              cancellationToken.ThrowIfCancellationRequested();
              await transaction.ExecuteNonQueryAsync(_activityDatabaseProvider.UpdateActivityNamesSql(),
                new[]
                {
                  DbQueryParameter.Create("ReportId", reportId),
                  DbQueryParameter.Create("Name", updateGroupList.Name),
                  DbQueryParameter.Create("GroupListId", updateGroupList.GroupListId),
                  DbQueryParameter.Create("IsBillable", updateGroupList.IsBillable)
                }, cancellationToken).ConfigureAwait(false);
            }
          }
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Keeps only the groups whose common key differs from their old key. A group missing from
        // OldGroupKeys is compared with the default value that GetValueOrDefault returns.
        var groupsToUpdateCommonGroupIds = update.ReportUpdate.UpdateGroups.Where(g =>
          !Equals(new ActivityReportCommonKey(g), update.OldGroupKeys.GetValueOrDefault(g.GroupId))).ToArray();
        if (groupsToUpdateCommonGroupIds.Any())
        {
          using (Profiler.Task("UpdateActivityCommonGroupIds"))
          {
            foreach (ReportGroup groupToUpdate in groupsToUpdateCommonGroupIds)
            {
              cancellationToken.ThrowIfCancellationRequested();
              // Moves this report's activities in the group to the group's current CommonId.
              await transaction.ExecuteNonQueryAsync(_activityDatabaseProvider.UpdateActivityCommonGroupIdsSql(),
                new[]
                {
                  DbQueryParameter.Create("ReportId", reportId),
                  DbQueryParameter.Create("GroupId", groupToUpdate.GroupId),
                  DbQueryParameter.Create("CommonGroupId", groupToUpdate.CommonId)
                }, cancellationToken).ConfigureAwait(false);
            }
          }
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Same filter as for groups, applied to group lists and the ids in OldGroupListKeys.
        var groupListsToUpdateCommonGroupListIds = update.ReportUpdate.UpdateGroupLists.Where(gl =>
          !Equals(new ActivityReportCommonKey(gl), update.OldGroupListKeys.GetValueOrDefault(gl.GroupListId))).ToArray();
        if (groupListsToUpdateCommonGroupListIds.Any())
        {
          using (Profiler.Task("UpdateActivityCommonGroupListIds"))
          {
            foreach (ReportGroupList groupListToUpdate in groupListsToUpdateCommonGroupListIds)
            {
              cancellationToken.ThrowIfCancellationRequested();
              // Moves this report's activities in the group list to the list's current CommonId.
              await transaction.ExecuteNonQueryAsync(_activityDatabaseProvider.UpdateActivityCommonGroupListIdsSql(),
                new[]
                {
                  DbQueryParameter.Create("ReportId", reportId),
                  DbQueryParameter.Create("GroupListId", groupListToUpdate.GroupListId),
                  DbQueryParameter.Create("CommonGroupListId", groupListToUpdate.CommonId)
                }, cancellationToken).ConfigureAwait(false);
            }
          }
        }
      }
    }
  }
}
