/*
 * Declares the SQL builders behind the activity report store: connection info and DbTable values,
 * plus statements for activities, common groups and group lists, the group time tables, garbage
 * collection and trimming before a minimum time. Most methods return SQL text whose parameters the
 * caller binds, and UpdateGroupTimeQuery returns a whole DbQuery. Arguments such as
 * reportIdParameters carry parameter names, not values; the activity readers create one
 * DbQueryParameter per report id, named ReportId0, ReportId1 and so on, and pass the names.
 */
using System;
using System.Collections.Generic;
using Shared.Storage.Databases;
using Shared.Storage.DocumentDb.Sql;
using Shared.Storage.Reporting.CommonQueries;
using Shared.Storage.Reporting.ReportQueries;

namespace Shared.Storage.Reporting.ActivityReport.Sql
{
    /// <summary>The SQL of the activity report tables: activities, the hours they touch, common groups and group lists, and the group time tables.</summary>
    public interface ISqlActivityReportDatabaseProvider
    {
        SqlConnectionInfo ConnectionInfo { get; }
        DbTable ActivityTable { get; }
        DbTable CommonGroupTable { get; }
        DbTable CommonGroupListTable { get; }
        DbTable ActivityTimeTableByHour();

        /// <summary>
        /// The caller binds FromHour, ToHour, FromTime and ToTime (each null when its bound is
        /// null) and reads the report id from the first column. It then checks the time range again
        /// on each row. EnumerateActivitiesAsync passes orderAscending.
        /// </summary>
        string GetActivitiesSql(IEnumerable<string> reportIdParameters, DateTime? fromTime, DateTime? toTime, bool orderAscending = true);
        string GetLastCreatedActivitiesSql();
        string GetActivityTimesSql(IEnumerable<string> reportIdParameters, DateTime? fromTime, DateTime? toTime);
        /// <summary>
        /// Both bounds are non-nullable here. The caller binds the same four time parameters and
        /// reads the report id from the first column.
        /// </summary>
        string GetActiveTimeActivitiesSql(IEnumerable<string> reportIdParameters, DateTime fromTime, DateTime toTime);
        string GetActivitySql();
        /// <summary>
        /// Like the report id readers, these take parameter names for the ids, not the ids
        /// themselves.
        /// </summary>
        string GetActivitiesByIdsSql(IEnumerable<string> activityIdParameters);
        string GetActivitiesByGroupIdsSql(IEnumerable<string> groupIdParameters);
        string GetActivitiesByGroupListIdsSql(IEnumerable<string> groupListIdParameters);
        string UpdateActivitySql();
        string DeleteActivitySql();
        string UpdateActivityNamesSql();
        string UpdateActivityCommonGroupIdsSql();
        string UpdateActivityCommonGroupListIdsSql();

        string UpdateCommonGroupSql(int index);
        string UpdateCommonGroupListSql();
        string GetCommonGroupListSql(IEnumerable<string> keyStartParameters);
        string GetUserCommonGroupListSql(IEnumerable<string> keyStartParameters);
        /// <summary>
        /// Takes key hashes grouped by report group type: the same (group type, key hash) pair that
        /// CommonIdProvider caches common ids under.
        /// </summary>
        string GetGroupIdByKeyHashSql(Dictionary<byte, HashSet<string>> keyHashesByGroupType);
        string GetGroupListIdByKeyHashSql(Dictionary<byte, HashSet<string>> keyHashesByGroupType);
        string GetCommonGroupsByIdsSql(IEnumerable<string> commonIdParameters);
        string GetCommonGroupsByKeyHashesSql(IEnumerable<string> keyHashParameters);
        string GetCommonGroupListsByIdsSql(IEnumerable<string> commonIdParameters);
        string GetCommonGroupListIdMapSql();
        string GetGroupListUsageCountSql();
        string GetCommonGroupListUsageTimeSummarySql();
        string GetLatestGroupListSql(IEnumerable<string> reportIdParameters);
        string GetUsedGroupListIdsSql();
        string GetFirstLastActivitiesSql(IEnumerable<string> reportIdParameters, bool onlyActive);
        string GetFirstLastActivitiesFromTagsSql(IEnumerable<string> reportIdParameters, IEnumerable<string> commonIdParameters, bool inverse);

        /// <summary>
        /// Unlike the activity readers, this takes report ids, common ids, hours of day and days of
        /// week as values. Hour ranges arrive as pairs of parameters for each TableHourQueryKey,
        /// and the select and group-by columns are supplied by the caller.
        /// </summary>
        string GetQueryTimesSql(int[] reportIds, string selectColumnSql, string groupByColumn, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable, int[] commonIds, int[] hoursOfDay, DayOfWeek[] daysOfWeek, int dayStartShift);
        string GetHourOfDayColumnSql(int shiftDayStart);
        string GetDateSql(string hourColumn, GroupByTime dateType, DayOfWeek firstDayOfWeek, int shiftDayStart);
        /// <summary>
        /// The total, top-group and total-seconds builders take the same kind of filters as
        /// GetQueryTimesSql: report ids, a report group type byte and hour ranges per table, most
        /// of them also days of week, hours of day and a day start shift.
        /// </summary>
        string GetTotalHoursSql(int[] reportIds, byte reportGroupType, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable, DayOfWeek[] daysOfWeek, int[] hoursOfDay, int dayStartShift);
        string GetTopGroupsSql(int[] reportIds, byte reportGroupType, int? maxResultCount, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable, DayOfWeek[] daysOfWeek, int[] hoursOfDay, int dayStartShift);
        string GetTotalSecondsByReportIdsSql(int[] reportIds, int[] commonGroupIds, byte reportGroupType, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable, DayOfWeek[] daysOfWeek, int[] hoursOfDay, int dayStartShift);
        string GetTotalSecondsByReportHourSql(int[] reportIds, int[] commonGroupIds, byte reportGroupType, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable);
        /// <summary>
        /// Also takes a GroupByTime and a first day of week, the same inputs that GetDateSql takes.
        /// </summary>
        string GetTotalSecondsByReportDaySql(int[] reportIds, int[] commonGroupIds, byte reportGroupType, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable, GroupByTime dateType, DayOfWeek firstDayOfWeek, int[] hoursOfDay, int dayStartShift);

        /// <summary>
        /// The group time builders take a rule from ActivityReportTimeTableRules, ByDay or ByYear,
        /// to pick the table, along with a report group type byte.
        /// </summary>
        string AddGroupTimeSql(ActivityReportTimeTableRule rule, byte reportGroupType);
        string CopyGroupTimesSql(ActivityReportTimeTableRule rule, byte oldReportGroupType, byte newReportGroupType);
        string DeleteGroupTimesSql(ActivityReportTimeTableRule rule, byte reportGroupType);
        string DeleteGroupTimesSql(ActivityReportTimeTableRule rule, byte reportGroupType, IEnumerable<string> hourParameters);
        string GetGroupTimeDuplicatesSql(ActivityReportTimeTableRule rule, byte reportGroupType);
        /// <summary>
        /// Returns a DbQuery that carries its own values instead of SQL text. dayOfWeek is
        /// nullable, and ByYear's rule has ContainsDayOfWeekColumn false.
        /// </summary>
        DbQuery UpdateGroupTimeQuery(ActivityReportTimeTableRule rule, byte reportGroupType, int totalSeconds, int reportId, DateTime hour, int? dayOfWeek, int commonId);
        string MoveGroupTimesSql(ActivityReportTimeTableRule rule, byte reportGroupType);

        string CollectActivityGarbageSql();
        string CollectTimeGarbageSql(ActivityReportTimeTableRule rule, byte reportGroupType);
        string CollectCommonGroupGarbageSql();
        string CollectCommonGroupListGarbageSql();

        string UpdateActivityWhereStartTimeBeforeMinTimeSql();
        string DeleteActivityWhereEndTimeBeforeMinTimeSql();
        string DeleteActivityByHourWhereEndTimeBeforeMinTimeSql();
        string UpdateReportGroupTypeByYearBeforeMinTimeSql(byte reportGroupType);
        string DeleteGroupTimesByYearBeforeMinTimeSql(byte reportGroupType);
        string DeleteGroupTimesByDayBeforeMinTimeSql(byte reportGroupType);
        string DeleteGroupTimesByYearWhereTotalSecondsZeroSql(byte reportGroupType);
    }
}
