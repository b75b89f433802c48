/*
 * Builds the PostgreSQL statements for activity report storage: the activity table, an hourly
 * activity time table, common group and common group list tables, and one group time table per
 * time table rule. Every table name starts with a prefix fixed at construction. Value lists arrive
 * as parameter names and become "@name" lists. Report ids, common ids, group types, days and hours
 * are instead inlined as invariant-culture numbers. Reads across group time tables go through
 * GroupTimesSql, which unions one select per table. Writes to those tables upsert on (ReportId,
 * ReportGroupType, CommonId, Hour) so seconds accumulate, and garbage is deleted at most 1000 rows
 * per statement.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Shared.Storage.Databases;
using Shared.Storage.DocumentDb.Sql;
using Shared.Storage.Reporting.CommonQueries;
using Shared.Storage.Reporting.ReportQueries;

namespace Shared.Storage.Reporting.ActivityReport.Sql
{
    /// <summary>The PostgreSQL SQL of the activity report tables; every table name is the table prefix and a fixed name.</summary>
    public class SqlActivityReportDatabaseProvider : ISqlActivityReportDatabaseProvider
    {
        /// <summary>
        /// Each garbage delete removes at most this many rows, so a single run can leave further
        /// rows to delete.
        /// </summary>
        private const int GarbageBatchSize = 1000;

        /// <summary>
        /// The order of these columns is the row order that readers of activity rows index into. It
        /// matches ActivityTableColumns and the created table.
        /// </summary>
        private const string ActivityColumns =
            "ReportId, ActivityId, Name, GroupId, CommonGroupId, GroupListId, CommonGroupListId, IsActive, IsBillable, StartLocalTime, StartUtcTime, " +
            "EndLocalTime, EndUtcTime, Notes, RelatedActivityId, SourceId, CurrentChangeSequence, CurrentChangeRandomValue, Other";

        /// <summary>
        /// Matches the positions read by CreateCommonGroup; UpperKey is stored but never selected.
        /// </summary>
        private const string CommonGroupColumns = "CommonId, ReportGroupType, KeyHash, GroupType, Key, Name, Color, Icon16, Icon32, IsBillable";

        /// <summary>
        /// Like the common group columns but without GroupType and the icons; UpperKey is again
        /// left out.
        /// </summary>
        private const string CommonGroupListColumns = "CommonId, ReportGroupType, KeyHash, Key, Name, Color, IsBillable";

        /// <summary>
        /// Describes the activity table to DbTable, with the same names, order and nullability as
        /// the create script.
        /// </summary>
        private static readonly DbColumn[] ActivityTableColumns =
        {
            DbColumn.Create<int>("ReportId"),
            DbColumn.Create<int>("ActivityId"),
            DbColumn.Create<string>("Name"),
            DbColumn.Create<int?>("GroupId"),
            DbColumn.Create<int?>("CommonGroupId"),
            DbColumn.Create<int?>("GroupListId"),
            DbColumn.Create<int?>("CommonGroupListId"),
            DbColumn.Create<bool?>("IsActive"),
            DbColumn.Create<bool?>("IsBillable"),
            DbColumn.Create<DateTime>("StartLocalTime"),
            DbColumn.Create<DateTime>("StartUtcTime"),
            DbColumn.Create<DateTime>("EndLocalTime"),
            DbColumn.Create<DateTime>("EndUtcTime"),
            DbColumn.Create<string>("Notes"),
            DbColumn.Create<int?>("RelatedActivityId"),
            DbColumn.Create<string>("SourceId"),
            DbColumn.Create<int>("CurrentChangeSequence"),
            DbColumn.Create<int>("CurrentChangeRandomValue"),
            DbColumn.Create<string>("Other")
        };

        /// <summary>
        /// Column descriptors for the hourly activity time table; as in the create script, CommonId
        /// and TotalSeconds may be null.
        /// </summary>
        private static readonly DbColumn[] ActivityTimeTableByHourColumns =
        {
            DbColumn.Create<int>("ReportId"),
            DbColumn.Create<DateTime>("Hour"),
            DbColumn.Create<int>("DayOfWeek"),
            DbColumn.Create<int?>("CommonId"),
            DbColumn.Create<int>("ActivityId"),
            DbColumn.Create<int?>("TotalSeconds")
        };

        /// <summary>
        /// UpperKey is the column that prefix searches run against with like, using the
        /// text_pattern_ops index from the create script.
        /// </summary>
        private static readonly DbColumn[] CommonGroupTableColumns =
        {
            DbColumn.Create<int>("CommonId"),
            DbColumn.Create<byte>("ReportGroupType"),
            DbColumn.Create<string>("KeyHash"),
            DbColumn.Create<string>("GroupType"),
            DbColumn.Create<string>("Key"),
            DbColumn.Create<string>("Name"),
            DbColumn.Create<string>("Color"),
            DbColumn.Create<byte[]>("Icon16"),
            DbColumn.Create<byte[]>("Icon32"),
            DbColumn.Create<bool?>("IsBillable"),
            DbColumn.Create<string>("UpperKey")
        };

        private static readonly DbColumn[] CommonGroupListTableColumns =
        {
            DbColumn.Create<int>("CommonId"),
            DbColumn.Create<byte>("ReportGroupType"),
            DbColumn.Create<string>("KeyHash"),
            DbColumn.Create<string>("Key"),
            DbColumn.Create<string>("Name"),
            DbColumn.Create<string>("Color"),
            DbColumn.Create<bool?>("IsBillable"),
            DbColumn.Create<string>("UpperKey")
        };

        /// <summary>
        /// Tag is absent here: tag group times hold common group list ids, so only these three
        /// types keep a common group alive during garbage collection.
        /// </summary>
        private static readonly byte[] CommonGroupReportGroupTypes = { (byte)ReportGroupType.Application, (byte)ReportGroupType.Document, (byte)ReportGroupType.WebSite };

        /// <summary>
        /// Concatenated verbatim into every table name, including the Timeline, Group and GroupList
        /// tables referenced in joins.
        /// </summary>
        private readonly string _tablePrefix;
        private readonly DbTable _activityTimeTableByHour;

        public SqlConnectionInfo ConnectionInfo { get; }
        public DbTable ActivityTable { get; }
        public DbTable CommonGroupTable { get; }
        public DbTable CommonGroupListTable { get; }

        /// <summary>
        /// Builds the four table descriptors from the prefix once; the group time table names are
        /// derived per call instead.
        /// </summary>
        public SqlActivityReportDatabaseProvider(SqlConnectionInfo connectionInfo, string tablePrefix)
        {
            ConnectionInfo = connectionInfo;
            _tablePrefix = tablePrefix;
            ActivityTable = DbTable.Create(tablePrefix + "Activity", ActivityTableColumns);
            CommonGroupTable = DbTable.Create(tablePrefix + "CommonGroup", CommonGroupTableColumns);
            CommonGroupListTable = DbTable.Create(tablePrefix + "CommonGroupList", CommonGroupListTableColumns);
            _activityTimeTableByHour = DbTable.Create(tablePrefix + "ActivityTimeTableByHour", ActivityTimeTableByHourColumns);
        }

        public DbTable ActivityTimeTableByHour()
        {
            return _activityTimeTableByHour;
        }

        /// <summary>The script that creates the activity report tables and their indexes.</summary>
        public static string CreateTablesSql(string tablePrefix)
        {
            var p = tablePrefix;
            var sql = $@"create table {p}Activity (
    ReportId int not null,
    ActivityId int not null,
    Name text null,
    GroupId int null,
    CommonGroupId int null,
    GroupListId int null,
    CommonGroupListId int null,
    IsActive bool null,
    IsBillable bool null,
    StartLocalTime timestamp not null,
    StartUtcTime timestamp not null,
    EndLocalTime timestamp not null,
    EndUtcTime timestamp not null,
    Notes text null,
    RelatedActivityId int null,
    SourceId text null,
    CurrentChangeSequence int not null,
    CurrentChangeRandomValue int not null,
    Other text null,
    primary key (ReportId, ActivityId)
);
create index {p}Activity_GroupId_Idx on {p}Activity (ReportId, GroupId);
create index {p}Activity_GroupListId_Idx on {p}Activity (ReportId, GroupListId);
create index {p}Activity_EndLocalTime_Idx on {p}Activity (ReportId, EndLocalTime);
create table {p}ActivityTimeTableByHour (
    ReportId int not null,
    Hour timestamp not null,
    DayOfWeek smallint not null,
    CommonId int null,
    ActivityId int not null,
    TotalSeconds int null,
    primary key (ReportId, ActivityId, Hour)
);
create index {p}ActivityTimeTableByHour_Hour_Idx on {p}ActivityTimeTableByHour (ReportId, Hour);
create table {p}CommonGroup (
    CommonId int not null primary key,
    ReportGroupType smallint not null,
    KeyHash text not null,
    GroupType text null,
    Key text null,
    Name text null,
    Color text null,
    Icon16 bytea null,
    Icon32 bytea null,
    IsBillable bool null,
    UpperKey text null,
    unique (ReportGroupType, KeyHash)
);
create index {p}CommonGroup_UpperKey_Idx on {p}CommonGroup (ReportGroupType, UpperKey text_pattern_ops);
create table {p}CommonGroupList (
    CommonId int not null primary key,
    ReportGroupType smallint not null,
    KeyHash text not null,
    Key text null,
    Name text null,
    Color text null,
    IsBillable bool null,
    UpperKey text null,
    unique (ReportGroupType, KeyHash)
);
create index {p}CommonGroupList_UpperKey_Idx on {p}CommonGroupList (ReportGroupType, UpperKey text_pattern_ops);
";
            // Each rule's table gets a primary key (ReportId, ReportGroupType, CommonId, Hour),
            // which is the conflict target of the upserts below. It has a DayOfWeek column only
            // when the rule asks for one.
            foreach (var rule in ActivityReportTimeTableRules.All)
            {
                var table = GroupTimeTableName(tablePrefix, rule);
                sql += $@"create table {table} (
    ReportGroupType smallint not null,
    ReportId int not null,
    CommonId int not null,
    Hour timestamp not null,
{(rule.ContainsDayOfWeekColumn ? "    DayOfWeek smallint not null,\n" : "")}    TotalSeconds int not null,
    primary key (ReportId, ReportGroupType, CommonId, Hour)
);
create index {table}_Hour_Idx on {table} (ReportId, ReportGroupType, Hour);
";
            }

            return sql;
        }

        /// <summary>
        /// Sorts by start time and then ActivityId, so activities that start together come back in
        /// a fixed order. With orderAscending false both keys are descending.
        /// </summary>
        public string GetActivitiesSql(IEnumerable<string> reportIdParameters, DateTime? fromTime, DateTime? toTime, bool orderAscending = true)
        {
            var order = orderAscending ? "" : " desc";
            return $"select {ActivityColumns} from {ActivityTable.Name} where ReportId in ({Parameters(reportIdParameters)}){TimeFilter(fromTime, toTime)} " +
                   $"order by StartLocalTime{order}, ActivityId{order}";
        }

        public string GetLastCreatedActivitiesSql()
        {
            return $"select {ActivityColumns} from {ActivityTable.Name} where ReportId = @ReportId order by ActivityId desc limit @ActivityCount";
        }

        /// <summary>
        /// Returns only the timing columns, filtered and ordered like GetActivitiesSql in ascending
        /// order.
        /// </summary>
        public string GetActivityTimesSql(IEnumerable<string> reportIdParameters, DateTime? fromTime, DateTime? toTime)
        {
            return $"select ReportId, GroupId, GroupListId, IsActive, StartLocalTime, StartUtcTime, EndLocalTime, EndUtcTime from {ActivityTable.Name} " +
                   $"where ReportId in ({Parameters(reportIdParameters)}){TimeFilter(fromTime, toTime)} order by StartLocalTime, ActivityId";
        }

        public string GetActiveTimeActivitiesSql(IEnumerable<string> reportIdParameters, DateTime fromTime, DateTime toTime)
        {
            return $"select ReportId, Name, GroupListId, IsActive, StartLocalTime, EndLocalTime from {ActivityTable.Name} " +
                   $"where ReportId in ({Parameters(reportIdParameters)}){TimeFilter(fromTime, toTime)} order by StartLocalTime, ActivityId";
        }

        public string GetActivitySql()
        {
            return $"select {ActivityColumns} from {ActivityTable.Name} where ReportId = @ReportId and ActivityId = @ActivityId";
        }

        public string GetActivitiesByIdsSql(IEnumerable<string> activityIdParameters)
        {
            return $"select {ActivityColumns} from {ActivityTable.Name} where ReportId = @ReportId and ActivityId in ({Parameters(activityIdParameters)})";
        }

        public string GetActivitiesByGroupIdsSql(IEnumerable<string> groupIdParameters)
        {
            return $"select {ActivityColumns} from {ActivityTable.Name} where ReportId = @ReportId and GroupId in ({Parameters(groupIdParameters)})";
        }

        public string GetActivitiesByGroupListIdsSql(IEnumerable<string> groupListIdParameters)
        {
            return $"select {ActivityColumns} from {ActivityTable.Name} where ReportId = @ReportId and GroupListId in ({Parameters(groupListIdParameters)})";
        }

        public string UpdateActivitySql()
        {
            return $"update {ActivityTable.Name} set Name = @Name, GroupId = @GroupId, CommonGroupId = @CommonGroupId, GroupListId = @GroupListId, " +
                   "CommonGroupListId = @CommonGroupListId, IsActive = @IsActive, IsBillable = @IsBillable, StartLocalTime = @StartLocalTime, " +
                   "StartUtcTime = @StartUtcTime, EndLocalTime = @EndLocalTime, EndUtcTime = @EndUtcTime, Notes = @Notes, RelatedActivityId = @RelatedActivityId, " +
                   "SourceId = @SourceId, CurrentChangeSequence = @CurrentChangeSequence, CurrentChangeRandomValue = @CurrentChangeRandomValue, Other = @Other " +
                   "where ReportId = @ReportId and ActivityId = @ActivityId";
        }

        public string DeleteActivitySql()
        {
            return $"delete from {ActivityTable.Name} where ReportId = @ReportId and ActivityId = @ActivityId";
        }

        /// <summary>
        /// Renames every activity of one group list in the report in a single statement and copies
        /// its billable flag.
        /// </summary>
        public string UpdateActivityNamesSql()
        {
            return $"update {ActivityTable.Name} set Name = @Name, IsBillable = @IsBillable where ReportId = @ReportId and GroupListId = @GroupListId";
        }

        /// <summary>
        /// Gives every activity of a group the same CommonGroupId, keeping activities in step with
        /// a group's common id.
        /// </summary>
        public string UpdateActivityCommonGroupIdsSql()
        {
            return $"update {ActivityTable.Name} set CommonGroupId = @CommonGroupId where ReportId = @ReportId and GroupId = @GroupId";
        }

        public string UpdateActivityCommonGroupListIdsSql()
        {
            return $"update {ActivityTable.Name} set CommonGroupListId = @CommonGroupListId where ReportId = @ReportId and GroupListId = @GroupListId";
        }

        public string UpdateCommonGroupSql(int index)
        {
            var i = index.ToString(CultureInfo.InvariantCulture);
            return $"update {CommonGroupTable.Name} set ReportGroupType = @ReportGroupType{i}, KeyHash = @KeyHash{i}, GroupType = @GroupType{i}, Key = @Key{i}, " +
                   $"Name = @Name{i}, Color = @Color{i}, Icon16 = @Icon16{i}, Icon32 = @Icon32{i}, IsBillable = @IsBillable{i}, UpperKey = @UpperKey{i} " +
                   $"where CommonId = @CommonId{i}";
        }

        public string UpdateCommonGroupListSql()
        {
            return $"update {CommonGroupListTable.Name} set ReportGroupType = @ReportGroupType, KeyHash = @KeyHash, Key = @Key, Name = @Name, Color = @Color, " +
                   "IsBillable = @IsBillable, UpperKey = @UpperKey where CommonId = @CommonId";
        }

        /// <summary>
        /// Each parameter is a like pattern on UpperKey and the patterns are ORed. A value with no
        /// % matches only equal keys, and at least one parameter name is needed to fill the
        /// parentheses.
        /// </summary>
        public string GetCommonGroupListSql(IEnumerable<string> keyStartParameters)
        {
            return $"select {CommonGroupListColumns} from {CommonGroupListTable.Name} " +
                   $"where ReportGroupType = @ReportGroupType and ({KeyStartFilter(keyStartParameters)})";
        }

        public string GetUserCommonGroupListSql(IEnumerable<string> keyStartParameters)
        {
            return $"select {CommonGroupListColumns} from {CommonGroupListTable.Name} gl " +
                   $"where ReportGroupType = @ReportGroupType and ({KeyStartFilter(keyStartParameters)}) " +
                   $"and exists (select 1 from {ActivityTable.Name} a join {_tablePrefix}Timeline t on t.ReportId = a.ReportId " +
                   "where a.CommonGroupListId = gl.CommonId and t.OwnerId = @UserId)";
        }

        /// <summary>
        /// Key hashes are written into the SQL as quoted literals with single quotes doubled, not
        /// passed as parameters.
        /// </summary>
        public string GetGroupIdByKeyHashSql(Dictionary<byte, HashSet<string>> keyHashesByGroupType)
        {
            return $"select CommonId, ReportGroupType, KeyHash from {CommonGroupTable.Name} where {KeyHashFilter(keyHashesByGroupType)}";
        }

        public string GetGroupListIdByKeyHashSql(Dictionary<byte, HashSet<string>> keyHashesByGroupType)
        {
            return $"select CommonId, ReportGroupType, KeyHash from {CommonGroupListTable.Name} where {KeyHashFilter(keyHashesByGroupType)}";
        }

        public string GetCommonGroupsByIdsSql(IEnumerable<string> commonIdParameters)
        {
            return $"select {CommonGroupColumns} from {CommonGroupTable.Name} where CommonId in ({Parameters(commonIdParameters)})";
        }

        public string GetCommonGroupsByKeyHashesSql(IEnumerable<string> keyHashParameters)
        {
            return $"select {CommonGroupColumns} from {CommonGroupTable.Name} where ReportGroupType = @ReportGroupType and KeyHash in ({Parameters(keyHashParameters)})";
        }

        public string GetCommonGroupListsByIdsSql(IEnumerable<string> commonIdParameters)
        {
            return $"select {CommonGroupListColumns} from {CommonGroupListTable.Name} where CommonId in ({Parameters(commonIdParameters)})";
        }

        /// <summary>
        /// For each common group list used in the report, returns the smallest group list id
        /// pointing to it.
        /// </summary>
        public string GetCommonGroupListIdMapSql()
        {
            return $"select CommonGroupListId, min(GroupListId) from {ActivityTable.Name} " +
                   "where ReportId = @ReportId and CommonGroupListId is not null group by CommonGroupListId";
        }

        public string GetGroupListUsageCountSql()
        {
            return $"select GroupListId, count(*) from {ActivityTable.Name} where ReportId = @ReportId and GroupListId is not null group by GroupListId";
        }

        /// <summary>
        /// Sums each activity's UTC duration in seconds. For example, an activity from 09:00 to
        /// 09:30 UTC adds 1800. The bigint cast keeps large totals from being returned as a
        /// decimal.
        /// </summary>
        public string GetCommonGroupListUsageTimeSummarySql()
        {
            return "select CommonGroupListId, max(EndLocalTime), cast(sum(extract(epoch from EndUtcTime - StartUtcTime)) as bigint) " +
                   $"from {ActivityTable.Name} where ReportId = @ReportId and CommonGroupListId is not null group by CommonGroupListId";
        }

        /// <summary>
        /// Counts activities per report and group list, then left-joins the group list table so
        /// lists with no row there still appear with null Key and Name. Within each report the most
        /// recently ended list comes first.
        /// </summary>
        public string GetLatestGroupListSql(IEnumerable<string> reportIdParameters)
        {
            return "select a.ReportId, a.GroupListId, gl.Key, gl.Name, a.UsageCount " +
                   "from (select ReportId, GroupListId, count(*) UsageCount, max(EndLocalTime) LastUsed " +
                   $"from {ActivityTable.Name} where ReportId in ({Parameters(reportIdParameters)}) and GroupListId is not null group by ReportId, GroupListId) a " +
                   $"left join {_tablePrefix}GroupList gl on gl.ReportId = a.ReportId and gl.GroupListId = a.GroupListId " +
                   "order by a.ReportId, a.LastUsed desc";
        }

        public string GetUsedGroupListIdsSql()
        {
            return $"select distinct GroupListId from {ActivityTable.Name} where ReportId = @ReportId";
        }

        /// <summary>
        /// "is not false" keeps activities whose IsActive is null as well as true.
        /// </summary>
        public string GetFirstLastActivitiesSql(IEnumerable<string> reportIdParameters, bool onlyActive)
        {
            return $"select ReportId, min(StartLocalTime), max(EndLocalTime) from {ActivityTable.Name} " +
                   $"where ReportId in ({Parameters(reportIdParameters)}){(onlyActive ? " and IsActive is not false" : "")} group by ReportId";
        }

        /// <summary>
        /// A null commonIdParameters means no tag filter. Inverse also keeps activities with no
        /// group list, which "not in" alone would drop because null is never not in a list.
        /// </summary>
        public string GetFirstLastActivitiesFromTagsSql(IEnumerable<string> reportIdParameters, IEnumerable<string> commonIdParameters, bool inverse)
        {
            var tagFilter = commonIdParameters == null
                ? ""
                : inverse
                    ? $" and (CommonGroupListId is null or CommonGroupListId not in ({Parameters(commonIdParameters)}))"
                    : $" and CommonGroupListId in ({Parameters(commonIdParameters)})";

            return $"select ReportId, min(StartLocalTime), max(EndLocalTime) from {ActivityTable.Name} " +
                   $"where ReportId in ({Parameters(reportIdParameters)}){tagFilter} group by ReportId";
        }

        /// <summary>
        /// No ReportGroupType filter is passed, so seconds of all types are summed per CommonId and
        /// grouping column; selectColumnSql falls back to the grouping column.
        /// </summary>
        public string GetQueryTimesSql(int[] reportIds, string selectColumnSql, string groupByColumn, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable,
            int[] commonIds, int[] hoursOfDay, DayOfWeek[] daysOfWeek, int dayStartShift)
        {
            return $"select sum(TotalSeconds), CommonId, {selectColumnSql ?? groupByColumn} " +
                   $"from {GroupTimesSql(reportIds, null, commonIds, hourQueryByTable, daysOfWeek, hoursOfDay, dayStartShift)} t " +
                   $"group by CommonId, {groupByColumn}";
        }

        /// <summary>
        /// Yields the clock hour of each Hour value as an integer, aliased Date so it can serve as
        /// the grouping column.
        /// </summary>
        public string GetHourOfDayColumnSql(int shiftDayStart)
        {
            return "cast(extract(hour from Hour) as int) Date";
        }

        /// <summary>
        /// Subtracts the day-start shift before truncating, so with a shift of 4 an hour at 03:00
        /// counts toward the previous day.
        /// </summary>
        public string GetDateSql(string hourColumn, GroupByTime dateType, DayOfWeek firstDayOfWeek, int shiftDayStart)
        {
            var dayTime = shiftDayStart == 0 ? hourColumn : $"({hourColumn} - interval '{Number(shiftDayStart)} hours')";

            switch (dateType)
            {
                case GroupByTime.Day:
                    return $"date_trunc('day', {dayTime})";
                case GroupByTime.Week:
                    // Steps back to the first day of the week; PostgreSQL dow and .NET DayOfWeek
                    // both number Sunday 0. For example, Wednesday (3) with Monday (1) first steps
                    // back (3-1+7)%7 = 2 days. The +7 keeps Sunday with Monday first at 6 rather
                    // than -1.
                    return $"(date_trunc('day', {dayTime}) - make_interval(days => (cast(extract(dow from {dayTime}) as int) - {Number((int)firstDayOfWeek)} + 7) % 7))";
                case GroupByTime.Month:
                    return $"date_trunc('month', {dayTime})";
                case GroupByTime.Year:
                    return $"date_trunc('year', {dayTime})";
                default:
                    throw new ArgumentOutOfRangeException(nameof(dateType), dateType, null);
            }
        }

        public string GetTotalHoursSql(int[] reportIds, byte reportGroupType, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable,
            DayOfWeek[] daysOfWeek, int[] hoursOfDay, int dayStartShift)
        {
            // Total seconds of one group type over the selected hours, summed across every table
            // that has ranges.
            return $"select sum(TotalSeconds) from {GroupTimesSql(reportIds, reportGroupType, null, hourQueryByTable, daysOfWeek, hoursOfDay, dayStartShift)} t";
        }

        public string GetTopGroupsSql(int[] reportIds, byte reportGroupType, int? maxResultCount, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable,
            DayOfWeek[] daysOfWeek, int[] hoursOfDay, int dayStartShift)
        {
            // No limit: the caller merges the batches of reports and takes maxResultCount itself.
            return $"select CommonId, sum(TotalSeconds) from {GroupTimesSql(reportIds, reportGroupType, null, hourQueryByTable, daysOfWeek, hoursOfDay, dayStartShift)} t " +
                   "group by CommonId order by 2 desc";
        }

        /// <summary>
        /// Totals per report for the given common ids of one type. The result is unordered, and the
        /// day-of-week and hour filters apply.
        /// </summary>
        public string GetTotalSecondsByReportIdsSql(int[] reportIds, int[] commonGroupIds, byte reportGroupType, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable,
            DayOfWeek[] daysOfWeek, int[] hoursOfDay, int dayStartShift)
        {
            return $"select ReportId, sum(TotalSeconds) from {GroupTimesSql(reportIds, reportGroupType, commonGroupIds, hourQueryByTable, daysOfWeek, hoursOfDay, dayStartShift)} t " +
                   "group by ReportId";
        }

        /// <summary>
        /// Passes no day or hour filters and no shift, so rows are the raw stored hours of every
        /// queried table.
        /// </summary>
        public string GetTotalSecondsByReportHourSql(int[] reportIds, int[] commonGroupIds, byte reportGroupType, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable)
        {
            return $"select ReportId, Hour, sum(TotalSeconds) from {GroupTimesSql(reportIds, reportGroupType, commonGroupIds, hourQueryByTable, null, null, 0)} t " +
                   "group by ReportId, Hour order by ReportId, Hour";
        }

        /// <summary>
        /// No day-of-week filter is passed here, only hours of day. Grouping uses the Date output
        /// alias, which PostgreSQL accepts in group by.
        /// </summary>
        public string GetTotalSecondsByReportDaySql(int[] reportIds, int[] commonGroupIds, byte reportGroupType, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable,
            GroupByTime dateType, DayOfWeek firstDayOfWeek, int[] hoursOfDay, int dayStartShift)
        {
            return $"select CommonId, {GetDateSql("Hour", dateType, firstDayOfWeek, dayStartShift)} Date, sum(TotalSeconds) " +
                   $"from {GroupTimesSql(reportIds, reportGroupType, commonGroupIds, hourQueryByTable, null, hoursOfDay, dayStartShift)} t " +
                   "group by CommonId, Date order by CommonId, Date";
        }

        public string AddGroupTimeSql(ActivityReportTimeTableRule rule, byte reportGroupType)
        {
            var table = GroupTimeTableName(rule);
            var period = $"date_trunc('{rule.Name.ToLowerInvariant()}', @Hour)";
            return rule.ContainsDayOfWeekColumn
                ? $"insert into {table} (ReportGroupType, ReportId, CommonId, Hour, DayOfWeek, TotalSeconds) " +
                  $"values ({reportGroupType}, @ReportId, @CommonId, {period}, extract(dow from @Hour), @DeltaSeconds) " +
                  $"on conflict (ReportId, ReportGroupType, CommonId, Hour) do update set TotalSeconds = {table}.TotalSeconds + excluded.TotalSeconds"
                : $"insert into {table} (ReportGroupType, ReportId, CommonId, Hour, TotalSeconds) " +
                  $"values ({reportGroupType}, @ReportId, @CommonId, {period}, @DeltaSeconds) " +
                  $"on conflict (ReportId, ReportGroupType, CommonId, Hour) do update set TotalSeconds = {table}.TotalSeconds + excluded.TotalSeconds";
        }

        /// <summary>
        /// Copies the old id's rows to the new id and type, adding to any row the new id already
        /// has for that hour. The old rows are not removed by this statement.
        /// </summary>
        public string CopyGroupTimesSql(ActivityReportTimeTableRule rule, byte oldReportGroupType, byte newReportGroupType)
        {
            var table = GroupTimeTableName(rule);
            var dayOfWeek = rule.ContainsDayOfWeekColumn ? "DayOfWeek, " : "";
            return $"insert into {table} (ReportGroupType, ReportId, CommonId, Hour, {dayOfWeek}TotalSeconds) " +
                   $"select {newReportGroupType}, ReportId, @NewCommonId, Hour, {dayOfWeek}TotalSeconds from {table} " +
                   $"where ReportGroupType = {oldReportGroupType} and ReportId = @ReportId and CommonId = @OldCommonId " +
                   $"on conflict (ReportId, ReportGroupType, CommonId, Hour) do update set TotalSeconds = {table}.TotalSeconds + excluded.TotalSeconds";
        }

        public string DeleteGroupTimesSql(ActivityReportTimeTableRule rule, byte reportGroupType)
        {
            return $"delete from {GroupTimeTableName(rule)} where ReportGroupType = {reportGroupType} and ReportId = @ReportId and CommonId = @CommonId";
        }

        public string DeleteGroupTimesSql(ActivityReportTimeTableRule rule, byte reportGroupType, IEnumerable<string> hourParameters)
        {
            return $"delete from {GroupTimeTableName(rule)} where ReportGroupType = {reportGroupType} and ReportId = @ReportId and CommonId = @CommonId " +
                   $"and Hour in ({Parameters(hourParameters)}){(rule.ContainsDayOfWeekColumn ? " and DayOfWeek = @DayOfWeek" : "")}";
        }

        /// <summary>
        /// Finds hours where both the old and the new id have rows, with both totals. Moving the
        /// old rows to the new id at those hours would collide with the primary key.
        /// </summary>
        public string GetGroupTimeDuplicatesSql(ActivityReportTimeTableRule rule, byte reportGroupType)
        {
            var table = GroupTimeTableName(rule);
            return $"select o.Hour, o.TotalSeconds, n.TotalSeconds{(rule.ContainsDayOfWeekColumn ? ", o.DayOfWeek" : "")} from {table} o " +
                   $"join {table} n on n.ReportId = o.ReportId and n.ReportGroupType = o.ReportGroupType and n.Hour = o.Hour and n.CommonId = @NewCommonId " +
                   $"where o.ReportGroupType = {reportGroupType} and o.ReportId = @ReportId and o.CommonId = @OldCommonId";
        }

        /// <summary>
        /// Sets a total rather than adding to it. The DayOfWeek condition and parameter are added
        /// only for tables with that column; a null dayOfWeek then compares to null and matches no
        /// row.
        /// </summary>
        public DbQuery UpdateGroupTimeQuery(ActivityReportTimeTableRule rule, byte reportGroupType, int totalSeconds, int reportId, DateTime hour, int? dayOfWeek, int commonId)
        {
            var parameters = new List<DbQueryParameter>
            {
                DbQueryParameter.Create("TotalSeconds", totalSeconds),
                DbQueryParameter.Create("ReportId", reportId),
                DbQueryParameter.Create("CommonId", commonId),
                DbQueryParameter.Create("Hour", hour)
            };

            var sql = $"update {GroupTimeTableName(rule)} set TotalSeconds = @TotalSeconds " +
                      $"where ReportGroupType = {reportGroupType} and ReportId = @ReportId and CommonId = @CommonId and Hour = @Hour";

            if (rule.ContainsDayOfWeekColumn)
            {
                sql += " and DayOfWeek = @DayOfWeek";
                parameters.Add(DbQueryParameter.Create("DayOfWeek", dayOfWeek));
            }

            return DbQuery.Create(sql, parameters.ToArray());
        }

        public string MoveGroupTimesSql(ActivityReportTimeTableRule rule, byte reportGroupType)
        {
            // Renames the common id in place, so it fails on any hour where the new id already has
            // a row; GetGroupTimeDuplicatesSql finds those hours.
            return $"update {GroupTimeTableName(rule)} set CommonId = @NewCommonId where ReportGroupType = {reportGroupType} and ReportId = @ReportId and CommonId = @OldCommonId";
        }

        public string CollectActivityGarbageSql()
        {
            // Two statements, each removing at most GarbageBatchSize rows of the report from its
            // table.
            return $"{DeleteGarbageSql(ActivityTable.Name, "ReportId = @ReportId")}; {DeleteGarbageSql(_activityTimeTableByHour.Name, "ReportId = @ReportId")}";
        }

        public string CollectTimeGarbageSql(ActivityReportTimeTableRule rule, byte reportGroupType)
        {
            return DeleteGarbageSql(GroupTimeTableName(rule), $"ReportGroupType = {reportGroupType} and ReportId = @ReportId");
        }

        /// <summary>
        /// Deletes a common group only when no Group row uses it and no time table holds it under
        /// Application, Document or WebSite. The same id under Tag refers to a group list and does
        /// not count.
        /// </summary>
        public string CollectCommonGroupGarbageSql()
        {
            var types = string.Join(", ", CommonGroupReportGroupTypes);
            return $"delete from {CommonGroupTable.Name} c where not exists (select 1 from {_tablePrefix}Group g where g.CommonId = c.CommonId)" +
                   string.Concat(ActivityReportTimeTableRules.All.Select(rule =>
                       $" and not exists (select 1 from {GroupTimeTableName(rule)} t where t.ReportGroupType in ({types}) and t.CommonId = c.CommonId)"));
        }

        /// <summary>
        /// A common group list survives while a GroupList row uses it or any time table holds it
        /// under the Tag type.
        /// </summary>
        public string CollectCommonGroupListGarbageSql()
        {
            return $"delete from {CommonGroupListTable.Name} c where not exists (select 1 from {_tablePrefix}GroupList g where g.CommonId = c.CommonId)" +
                   string.Concat(ActivityReportTimeTableRules.All.Select(rule =>
                       $" and not exists (select 1 from {GroupTimeTableName(rule)} t where t.ReportGroupType = {(byte)ReportGroupType.Tag} and t.CommonId = c.CommonId)"));
        }

        public string UpdateActivityWhereStartTimeBeforeMinTimeSql()
        {
            return $"update {ActivityTable.Name} set StartUtcTime = @minTime - (StartLocalTime - StartUtcTime), StartLocalTime = @minTime " +
                   "where StartLocalTime < @minTime and EndLocalTime > @minTime";
        }

        public string DeleteActivityWhereEndTimeBeforeMinTimeSql()
        {
            // Activities ending at or before @minTime are removed; those still running past it
            // were clipped by the previous statement.
            return $"delete from {ActivityTable.Name} where EndLocalTime <= @minTime";
        }

        public string DeleteActivityByHourWhereEndTimeBeforeMinTimeSql()
        {
            // Removes hours whose whole span ends by @minTime. With @minTime at 10:30, the 09:00
            // hour goes and the 10:00 hour stays.
            return $"delete from {_activityTimeTableByHour.Name} where Hour <= @minTime - interval '1 hour'";
        }

        public string UpdateReportGroupTypeByYearBeforeMinTimeSql(byte reportGroupType)
        {
            return $"update {GroupTimeTableName(ActivityReportTimeTableRules.ByYear)} y set TotalSeconds = y.TotalSeconds - h.TotalSeconds " +
                   $"from (select ReportId, CommonId, sum(TotalSeconds) TotalSeconds from {GroupTimeTableName(ActivityReportTimeTableRules.ByDay)} " +
                   $"where ReportGroupType = {reportGroupType} and Hour >= @minTimeYear and Hour <= @minTime - interval '1 hour' group by ReportId, CommonId) h " +
                   $"where y.ReportGroupType = {reportGroupType} and y.Hour = @minTimeYear and y.ReportId = h.ReportId and y.CommonId = h.CommonId";
        }

        public string DeleteGroupTimesByYearBeforeMinTimeSql(byte reportGroupType)
        {
            // Whole years that start before the year of @minTime are dropped.
            return $"delete from {GroupTimeTableName(ActivityReportTimeTableRules.ByYear)} where ReportGroupType = {reportGroupType} and Hour < @minTimeYear";
        }

        public string DeleteGroupTimesByDayBeforeMinTimeSql(byte reportGroupType)
        {
            return $"delete from {GroupTimeTableName(ActivityReportTimeTableRules.ByDay)} where ReportGroupType = {reportGroupType} and Hour <= @minTime - interval '1 hour'";
        }

        /// <summary>
        /// After the subtraction, year rows with no time left, or a negative total, are removed.
        /// </summary>
        public string DeleteGroupTimesByYearWhereTotalSecondsZeroSql(byte reportGroupType)
        {
            return $"delete from {GroupTimeTableName(ActivityReportTimeTableRules.ByYear)} where ReportGroupType = {reportGroupType} and TotalSeconds <= 0";
        }

        private string GroupTimeTableName(ActivityReportTimeTableRule rule)
        {
            return GroupTimeTableName(_tablePrefix, rule);
        }

        /// <summary>
        /// For example, prefix "r_" and a rule named "Day" give "r_GroupTimeDay".
        /// </summary>
        private static string GroupTimeTableName(string tablePrefix, ActivityReportTimeTableRule rule)
        {
            return tablePrefix + "GroupTime" + rule.Name;
        }

        /// <summary>The group time rows of the given reports, of the hours of each table, as a subquery of ReportId, CommonId, Hour, TotalSeconds.</summary>
        private string GroupTimesSql(int[] reportIds, byte? reportGroupType, int[] commonIds, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable,
            DayOfWeek[] daysOfWeek, int[] hoursOfDay, int dayStartShift)
        {
            var tableQueries = hourQueryByTable
                .Where(t => t.Value.Any())
                .Select(t =>
                {
                    var sql = $"select ReportId, CommonId, Hour, TotalSeconds from {GroupTimeTableName(t.Key.Rule)} where ReportId in ({Numbers(reportIds)})";

                    if (reportGroupType != null)
                        sql += $" and ReportGroupType = {reportGroupType}";

                    if (commonIds != null)
                        sql += $" and CommonId in ({Numbers(commonIds)})";

                    sql += $" and ({string.Join(" or ", t.Value.Select(HourRangeFilter))})";

                    if (t.Key.Rule.ContainsDayOfWeekColumn)
                    {
                        // Day and hour filters apply only to tables with a DayOfWeek column. They
                        // are added only when fewer than all 7 days, or all 24 hours, are
                        // requested, since a full set would filter nothing.
                        if (daysOfWeek != null && daysOfWeek.Any() && daysOfWeek.Distinct().Count() < 7)
                        {
                            // The stored DayOfWeek is for the unshifted hour, so a shifted day
                            // start recomputes the day from Hour minus the shift.
                            var dayOfWeek = dayStartShift == 0 ? "DayOfWeek" : $"extract(dow from Hour - interval '{Number(dayStartShift)} hours')";
                            sql += $" and {dayOfWeek} in ({Numbers(daysOfWeek.Select(d => (int)d))})";
                        }

                        if (hoursOfDay != null && hoursOfDay.Any() && hoursOfDay.Distinct().Count() < 24)
                            sql += $" and extract(hour from Hour) in ({Numbers(hoursOfDay)})";
                    }

                    return sql;
                });

            return $"({string.Join(" union all ", tableQueries)})";
        }

        /// <summary>
        /// Ranges are half-open, from inclusive to exclusive; a missing bound leaves that side
        /// open, and two missing bounds match every row.
        /// </summary>
        private static string HourRangeFilter(Tuple<DbQueryParameter, DbQueryParameter> range)
        {
            if (range.Item1 == null && range.Item2 == null)
                return "true";
            if (range.Item1 == null)
                return $"Hour < @{range.Item2.Name}";
            if (range.Item2 == null)
                return $"Hour >= @{range.Item1.Name}";
            return $"(Hour >= @{range.Item1.Name} and Hour < @{range.Item2.Name})";
        }

        private static string TimeFilter(DateTime? fromTime, DateTime? toTime)
        {
            // Keeps activities that overlap the window; both comparisons are strict, so an
            // activity ending exactly at @FromTime is excluded.
            return (fromTime != null ? " and EndLocalTime > @FromTime" : "") + (toTime != null ? " and StartLocalTime < @ToTime" : "");
        }

        private static string KeyStartFilter(IEnumerable<string> keyStartParameters)
        {
            return string.Join(" or ", keyStartParameters.Select(p => "UpperKey like @" + p));
        }

        private static string KeyHashFilter(Dictionary<byte, HashSet<string>> keyHashesByGroupType)
        {
            // ORs one clause per group type, for example "(ReportGroupType = 1 and KeyHash in
            // ('a', 'b'))".
            return string.Join(" or ", keyHashesByGroupType.Select(t =>
                $"(ReportGroupType = {t.Key} and KeyHash in ({string.Join(", ", t.Value.Select(h => "'" + h.Replace("'", "''") + "'"))}))"));
        }

        private static string DeleteGarbageSql(string table, string filter)
        {
            // PostgreSQL's delete has no limit clause, so the batch is chosen by ctid in a limited
            // subquery.
            return $"delete from {table} where ctid in (select ctid from {table} where {filter} limit {GarbageBatchSize})";
        }

        private static string Parameters(IEnumerable<string> parameterNames)
        {
            // Turns parameter names into "@a, @b"; the names must already match those of the
            // parameters supplied.
            return string.Join(", ", parameterNames.Select(p => "@" + p));
        }

        private static string Numbers(IEnumerable<int> numbers)
        {
            return string.Join(", ", numbers.Select(Number));
        }

        private static string Number(int number)
        {
            // Invariant culture keeps numbers inlined into SQL free of culture-specific
            // formatting.
            return number.ToString(CultureInfo.InvariantCulture);
        }
    }
}
