/*
 * Builds the PostgreSQL text for a report's entity tables: timelines, folders, groups, group lists
 * and group list items. Table names come from a prefix given to the constructor. Every statement
 * is scoped to one report through @ReportId. Read and delete statements take lists of parameter
 * names and turn them into "in" filters through In. Update statements use fixed parameter names
 * equal to the column names. Garbage collection removes a report's rows one bounded batch at a
 * time by the physical row id ctid. CreateTablesSql holds the schema, and the column lists and
 * DbColumn arrays here must stay in step with it.
 */
using System.Collections.Generic;
using System.Linq;
using Shared.Storage.Databases;

namespace Shared.Storage.Reporting.Sql
{
    /// <summary>
    /// Holds no state but the five table descriptions built from the prefix.
    /// </summary>
    public class SqlEntityReportDatabaseProvider : ISqlEntityReportDatabaseProvider
    {
        /// <summary>
        /// Rows removed per garbage statement. A report with 2500 group rows takes three calls of
        /// CollectGroupGarbageSql to empty that table, and the last call deletes 500.
        /// </summary>
        private const int GarbageBatchSize = 1000;

        /// <summary>
        /// Columns selected by the Get methods, in the order the results return them. They leave
        /// out ReportId because each query already fixes it, except GetTimelinesSql, which puts it
        /// in front.
        /// </summary>
        private const string TimelineColumns = "TimelineKey, PublishKey, Name, SchemaName, SchemaVersion, BaseSchemaName, BaseSchemaVersion, OwnerId, EnvironmentId, Other";
        private const string FolderColumns = "FolderId, Key, Name, Color, SourceId, CurrentChangeSequence, CurrentChangeRandomValue, Other";
        /// <summary>
        /// Group and group list rows keep both Key and KeyHash; the indexes in CreateTablesSql are
        /// on KeyHash, not on Key.
        /// </summary>
        private const string GroupColumns = "GroupId, ReportGroupType, KeyHash, Key, Name, Color, SkipColor, Icon16, Icon32, FolderId, GroupType, IsBillable, CommonId, SourceId, CurrentChangeSequence, CurrentChangeRandomValue, Other";
        private const string GroupListColumns = "GroupListId, ReportGroupType, KeyHash, Key, Name, Color, IsBillable, CommonId, SourceId, CurrentChangeSequence, CurrentChangeRandomValue, Other";
        /// <summary>
        /// DisplayOrder is a group's position in its list and is part of the item's primary key, so
        /// one list can hold the same group at two positions.
        /// </summary>
        private const string GroupListItemColumns = "GroupListId, GroupId, DisplayOrder";

        /// <summary>
        /// Column definitions passed to DbTable.Create. Unlike the string lists, they start with
        /// ReportId. Their types line up with CreateTablesSql: int for int, text for string, bool
        /// for bool, bytea for byte[], and smallint for the byte ReportGroupType.
        /// </summary>
        private static readonly DbColumn[] TimelineTableColumns =
        {
            DbColumn.Create<int>("ReportId"),
            DbColumn.Create<string>("TimelineKey"),
            DbColumn.Create<string>("PublishKey"),
            DbColumn.Create<string>("Name"),
            DbColumn.Create<string>("SchemaName"),
            DbColumn.Create<string>("SchemaVersion"),
            DbColumn.Create<string>("BaseSchemaName"),
            DbColumn.Create<string>("BaseSchemaVersion"),
            DbColumn.Create<int>("OwnerId"),
            DbColumn.Create<string>("EnvironmentId"),
            DbColumn.Create<string>("Other")
        };

        /// <summary>
        /// The two CurrentChange columns store a change id as two int columns.
        /// </summary>
        private static readonly DbColumn[] FolderTableColumns =
        {
            DbColumn.Create<int>("ReportId"),
            DbColumn.Create<int>("FolderId"),
            DbColumn.Create<string>("Key"),
            DbColumn.Create<string>("Name"),
            DbColumn.Create<string>("Color"),
            DbColumn.Create<string>("SourceId"),
            DbColumn.Create<int>("CurrentChangeSequence"),
            DbColumn.Create<int>("CurrentChangeRandomValue"),
            DbColumn.Create<string>("Other")
        };

        /// <summary>
        /// The nullable value types here (FolderId, IsBillable, CommonId) match the only non-text
        /// group columns that allow null in CreateTablesSql; Icon16 and Icon32 map to nullable
        /// bytea.
        /// </summary>
        private static readonly DbColumn[] GroupTableColumns =
        {
            DbColumn.Create<int>("ReportId"),
            DbColumn.Create<int>("GroupId"),
            DbColumn.Create<byte>("ReportGroupType"),
            DbColumn.Create<string>("KeyHash"),
            DbColumn.Create<string>("Key"),
            DbColumn.Create<string>("Name"),
            DbColumn.Create<string>("Color"),
            DbColumn.Create<bool>("SkipColor"),
            DbColumn.Create<byte[]>("Icon16"),
            DbColumn.Create<byte[]>("Icon32"),
            DbColumn.Create<int?>("FolderId"),
            DbColumn.Create<string>("GroupType"),
            DbColumn.Create<bool?>("IsBillable"),
            DbColumn.Create<int?>("CommonId"),
            DbColumn.Create<string>("SourceId"),
            DbColumn.Create<int>("CurrentChangeSequence"),
            DbColumn.Create<int>("CurrentChangeRandomValue"),
            DbColumn.Create<string>("Other")
        };

        private static readonly DbColumn[] GroupListTableColumns =
        {
            DbColumn.Create<int>("ReportId"),
            DbColumn.Create<int>("GroupListId"),
            DbColumn.Create<byte>("ReportGroupType"),
            DbColumn.Create<string>("KeyHash"),
            DbColumn.Create<string>("Key"),
            DbColumn.Create<string>("Name"),
            DbColumn.Create<string>("Color"),
            DbColumn.Create<bool?>("IsBillable"),
            DbColumn.Create<int?>("CommonId"),
            DbColumn.Create<string>("SourceId"),
            DbColumn.Create<int>("CurrentChangeSequence"),
            DbColumn.Create<int>("CurrentChangeRandomValue"),
            DbColumn.Create<string>("Other")
        };

        /// <summary>
        /// An item holds only the link from a list to a group and the group's position, with no
        /// change or source columns.
        /// </summary>
        private static readonly DbColumn[] GroupListItemTableColumns =
        {
            DbColumn.Create<int>("ReportId"),
            DbColumn.Create<int>("GroupListId"),
            DbColumn.Create<int>("GroupId"),
            DbColumn.Create<int>("DisplayOrder")
        };

        /// <summary>
        /// Set once in the constructor; the SQL methods read the table names from here.
        /// </summary>
        public DbTable TimelineTable { get; }
        public DbTable FolderTable { get; }
        public DbTable GroupTable { get; }
        public DbTable GroupListTable { get; }
        public DbTable GroupListItemTable { get; }

        /// <summary>
        /// tablePrefix is pasted unquoted into every table name, so it must be valid as the start
        /// of a SQL identifier.
        /// </summary>
        public SqlEntityReportDatabaseProvider(string tablePrefix)
        {
            TimelineTable = DbTable.Create(tablePrefix + "Timeline", TimelineTableColumns);
            FolderTable = DbTable.Create(tablePrefix + "Folder", FolderTableColumns);
            GroupTable = DbTable.Create(tablePrefix + "Group", GroupTableColumns);
            GroupListTable = DbTable.Create(tablePrefix + "GroupList", GroupListTableColumns);
            GroupListItemTable = DbTable.Create(tablePrefix + "GroupListItem", GroupListItemTableColumns);
        }

        /// <summary>The tables of the report rows (used by <see cref="SqlReportingDatabase"/>) and of the report entities.</summary>
        public static string CreateTablesSql(string tablePrefix)
        {
            // The Report table is made here too, though this class keeps no DbTable for it.
            var p = tablePrefix;
            // The unique partial index lets a report name and publish key pair appear once among
            // rows whose DeletedUtcTime is null. A report can therefore be created again while its
            // deleted row remains. Every secondary index starts with ReportId, matching the
            // @ReportId filter that each statement of this class carries.
            return $@"create table {p}Report (
    ReportId int not null primary key,
    ReportName text not null,
    TimelinePublishKey text not null,
    TimelineKey text,
    SubscriptionKey text,
    SubscriptionPosition text,
    MinTime timestamp,
    UpdatedUtcTime timestamp not null,
    DeletedUtcTime timestamp,
    Timestamp text not null
);
create unique index {p}Report_ReportName_TimelinePublishKey on {p}Report (ReportName, TimelinePublishKey) where DeletedUtcTime is null;

create table {p}Timeline (
    ReportId int not null primary key,
    TimelineKey text,
    PublishKey text,
    Name text,
    SchemaName text,
    SchemaVersion text not null,
    BaseSchemaName text,
    BaseSchemaVersion text not null,
    OwnerId int not null,
    EnvironmentId text,
    Other text not null
);

create table {p}Folder (
    ReportId int not null,
    FolderId int not null,
    Key text,
    Name text,
    Color text,
    SourceId text,
    CurrentChangeSequence int not null,
    CurrentChangeRandomValue int not null,
    Other text not null,
    primary key (ReportId, FolderId)
);

create table {p}Group (
    ReportId int not null,
    GroupId int not null,
    ReportGroupType smallint not null,
    KeyHash text,
    Key text,
    Name text,
    Color text,
    SkipColor bool not null,
    Icon16 bytea,
    Icon32 bytea,
    FolderId int,
    GroupType text,
    IsBillable bool,
    CommonId int,
    SourceId text,
    CurrentChangeSequence int not null,
    CurrentChangeRandomValue int not null,
    Other text not null,
    primary key (ReportId, GroupId)
);
create index {p}Group_ReportId_KeyHash on {p}Group (ReportId, KeyHash);
create index {p}Group_ReportId_FolderId on {p}Group (ReportId, FolderId);

create table {p}GroupList (
    ReportId int not null,
    GroupListId int not null,
    ReportGroupType smallint not null,
    KeyHash text,
    Key text,
    Name text,
    Color text,
    IsBillable bool,
    CommonId int,
    SourceId text,
    CurrentChangeSequence int not null,
    CurrentChangeRandomValue int not null,
    Other text not null,
    primary key (ReportId, GroupListId)
);
create index {p}GroupList_ReportId_KeyHash on {p}GroupList (ReportId, KeyHash);
create index {p}GroupList_ReportId_CommonId on {p}GroupList (ReportId, CommonId);

create table {p}GroupListItem (
    ReportId int not null,
    GroupListId int not null,
    GroupId int not null,
    DisplayOrder int not null,
    primary key (ReportId, GroupListId, DisplayOrder)
);
create index {p}GroupListItem_ReportId_GroupId on {p}GroupListItem (ReportId, GroupId);
";
        }

        /// <summary>
        /// Every report's timeline row, with ReportId first so each row can be matched to its
        /// report.
        /// </summary>
        public string GetTimelinesSql()
        {
            return $"select ReportId, {TimelineColumns} from {TimelineTable.Name}";
        }

        public string GetTimelineSql()
        {
            return $"select {TimelineColumns} from {TimelineTable.Name} where ReportId = @ReportId";
        }

        /// <summary>
        /// Null ids select all of the report's folders; an empty list selects none.
        /// </summary>
        public string GetFoldersSql(IEnumerable<string> folderIdParameters)
        {
            return $"select {FolderColumns} from {FolderTable.Name} where ReportId = @ReportId{In("FolderId", folderIdParameters)}";
        }

        /// <summary>
        /// Each non-null list adds its own "and … in" clause, so the filters combine with AND: ids
        /// and key hashes given together must both match a row.
        /// </summary>
        public string GetGroupsSql(IEnumerable<string> groupIdParameters, IEnumerable<string> keyHashParameters, IEnumerable<string> folderIdParameters)
        {
            return $"select {GroupColumns} from {GroupTable.Name} where ReportId = @ReportId{In("GroupId", groupIdParameters)}{In("KeyHash", keyHashParameters)}{In("FolderId", folderIdParameters)}";
        }

        /// <summary>
        /// Same rules as GetGroupsSql: a null list adds no filter and an empty one matches nothing.
        /// </summary>
        public string GetGroupListsSql(IEnumerable<string> groupListIdParameters, IEnumerable<string> keyHashParameters)
        {
            return $"select {GroupListColumns} from {GroupListTable.Name} where ReportId = @ReportId{In("GroupListId", groupListIdParameters)}{In("KeyHash", keyHashParameters)}";
        }

        public string GetGroupListItemsSql(IEnumerable<string> groupListIdParameters)
        {
            return $"select {GroupListItemColumns} from {GroupListItemTable.Name} where ReportId = @ReportId{In("GroupListId", groupListIdParameters)}";
        }

        /// <summary>
        /// The subquery finds the lists that hold any of the groups, and the outer query returns
        /// every item of those lists. Null ids select all items of the report; an empty list
        /// returns none.
        /// </summary>
        public string GetGroupListItemsForGroupListsContainingGroupIdsSql(IEnumerable<string> groupIdParameters)
        {
            return $"select {GroupListItemColumns} from {GroupListItemTable.Name} where ReportId = @ReportId and GroupListId in " +
                $"(select GroupListId from {GroupListItemTable.Name} where ReportId = @ReportId{In("GroupId", groupIdParameters)})";
        }

        public string UpdateTimelineSql()
        {
            return $"update {TimelineTable.Name} set TimelineKey = @TimelineKey, PublishKey = @PublishKey, Name = @Name, SchemaName = @SchemaName, SchemaVersion = @SchemaVersion, " +
                "BaseSchemaName = @BaseSchemaName, BaseSchemaVersion = @BaseSchemaVersion, OwnerId = @OwnerId, EnvironmentId = @EnvironmentId, Other = @Other where ReportId = @ReportId";
        }

        /// <summary>
        /// Rows are keyed by ReportId and FolderId; an id with no row updates nothing and raises no
        /// error.
        /// </summary>
        public string UpdateFolderSql()
        {
            return $"update {FolderTable.Name} set Key = @Key, Name = @Name, Color = @Color, SourceId = @SourceId, CurrentChangeSequence = @CurrentChangeSequence, " +
                "CurrentChangeRandomValue = @CurrentChangeRandomValue, Other = @Other where ReportId = @ReportId and FolderId = @FolderId";
        }

        /// <summary>
        /// Every column is written, icons and CommonId included, so the caller must pass current
        /// values for fields it doesn't mean to change.
        /// </summary>
        public string UpdateGroupSql()
        {
            return $"update {GroupTable.Name} set ReportGroupType = @ReportGroupType, KeyHash = @KeyHash, Key = @Key, Name = @Name, Color = @Color, SkipColor = @SkipColor, " +
                "Icon16 = @Icon16, Icon32 = @Icon32, FolderId = @FolderId, GroupType = @GroupType, IsBillable = @IsBillable, CommonId = @CommonId, SourceId = @SourceId, " +
                "CurrentChangeSequence = @CurrentChangeSequence, CurrentChangeRandomValue = @CurrentChangeRandomValue, Other = @Other where ReportId = @ReportId and GroupId = @GroupId";
        }

        /// <summary>
        /// Like UpdateGroupSql, this rewrites every column of the group list row, but it doesn't
        /// touch the list's items.
        /// </summary>
        public string UpdateGroupListSql()
        {
            return $"update {GroupListTable.Name} set ReportGroupType = @ReportGroupType, KeyHash = @KeyHash, Key = @Key, Name = @Name, Color = @Color, IsBillable = @IsBillable, " +
                "CommonId = @CommonId, SourceId = @SourceId, CurrentChangeSequence = @CurrentChangeSequence, CurrentChangeRandomValue = @CurrentChangeRandomValue, Other = @Other " +
                "where ReportId = @ReportId and GroupListId = @GroupListId";
        }

        /// <summary>
        /// Null ids delete every folder of the report, not none; pass an empty list to delete
        /// nothing.
        /// </summary>
        public string DeleteFoldersSql(IEnumerable<string> folderIdParameters)
        {
            return $"delete from {FolderTable.Name} where ReportId = @ReportId{In("FolderId", folderIdParameters)}";
        }

        /// <summary>
        /// The same null-versus-empty rule applies; group list items that name these groups are
        /// left in place by this statement.
        /// </summary>
        public string DeleteGroupsSql(IEnumerable<string> groupIdParameters)
        {
            return $"delete from {GroupTable.Name} where ReportId = @ReportId{In("GroupId", groupIdParameters)}";
        }

        public string DeleteGroupListsSql(IEnumerable<string> groupListIdParameters)
        {
            return $"delete from {GroupListTable.Name} where ReportId = @ReportId{In("GroupListId", groupListIdParameters)}";
        }

        /// <summary>
        /// Items are removed by the id of the list they belong to, not by group id.
        /// </summary>
        public string DeleteGroupListItemsSql(IEnumerable<string> groupListIdParameters)
        {
            return $"delete from {GroupListItemTable.Name} where ReportId = @ReportId{In("GroupListId", groupListIdParameters)}";
        }

        /// <summary>
        /// All five Collect methods share one batched delete and differ only in the table.
        /// </summary>
        public string CollectTimelineGarbageSql()
        {
            return CollectGarbageSql(TimelineTable);
        }

        public string CollectFolderGarbageSql()
        {
            return CollectGarbageSql(FolderTable);
        }

        public string CollectGroupGarbageSql()
        {
            return CollectGarbageSql(GroupTable);
        }

        public string CollectGroupListGarbageSql()
        {
            return CollectGarbageSql(GroupListTable);
        }

        public string CollectGroupListItemGarbageSql()
        {
            return CollectGarbageSql(GroupListItemTable);
        }

        private static string CollectGarbageSql(DbTable table)
        {
            // ctid is PostgreSQL's physical row id. Picking at most GarbageBatchSize ctids of the
            // report in a subquery makes a delete work in batches, since delete has no limit
            // clause. A run that deletes no rows means the table holds none of the report's rows.
            return $"delete from {table.Name} where ctid in (select ctid from {table.Name} where ReportId = @ReportId limit {GarbageBatchSize})";
        }

        /// <summary>" and column in (@p0, ...)" for the given parameters (" and false" when there are none); nothing when they are null.</summary>
        private static string In(string columnName, IEnumerable<string> parameterNames)
        {
            // Null means no filter on this column at all.
            if (parameterNames == null)
            {
                return string.Empty;
            }

            // Names arrive without "@"; for example, p0 and p1 become @p0 and @p1.
            var parameters = parameterNames.Select(p => "@" + p).ToArray();
            // An empty list gives " and false", so the filter matches nothing instead of producing
            // "in ()", which PostgreSQL rejects. For example, ("GroupId", [g0, g1]) gives " and
            // GroupId in (@g0, @g1)".
            return parameters.Any() ? $" and {columnName} in ({string.Join(", ", parameters)})" : " and false";
        }
    }
}
