/*
 * Describes a report's entity tables and the SQL text that reads, updates, deletes and
 * batch-removes their rows. Methods take parameter names, not values, and the caller binds
 * @ReportId and each named parameter itself. In SqlEntityReportDatabaseProvider, a null list of
 * names leaves that filter out, and an empty list matches no rows.
 */
using System.Collections.Generic;
using Shared.Storage.Databases;

namespace Shared.Storage.Reporting.Sql
{
    /// <summary>The SQL of the timeline, folder, group and group list tables of each report.</summary>
    public interface ISqlEntityReportDatabaseProvider
    {
        DbTable TimelineTable { get; }
        DbTable FolderTable { get; }
        DbTable GroupTable { get; }
        DbTable GroupListTable { get; }
        DbTable GroupListItemTable { get; }

        string GetTimelinesSql();
        string GetTimelineSql();
        string GetFoldersSql(IEnumerable<string> folderIdParameters);
        string GetGroupsSql(IEnumerable<string> groupIdParameters, IEnumerable<string> keyHashParameters, IEnumerable<string> folderIdParameters);
        string GetGroupListsSql(IEnumerable<string> groupListIdParameters, IEnumerable<string> keyHashParameters);
        string GetGroupListItemsSql(IEnumerable<string> groupListIdParameters);
        /// <summary>
        /// Returns every item of each group list that holds any of the groups, not only the items
        /// that match.
        /// </summary>
        string GetGroupListItemsForGroupListsContainingGroupIdsSql(IEnumerable<string> groupIdParameters);
        string UpdateTimelineSql();
        string UpdateFolderSql();
        string UpdateGroupSql();
        string UpdateGroupListSql();
        string DeleteFoldersSql(IEnumerable<string> folderIdParameters);
        string DeleteGroupsSql(IEnumerable<string> groupIdParameters);
        string DeleteGroupListsSql(IEnumerable<string> groupListIdParameters);
        string DeleteGroupListItemsSql(IEnumerable<string> groupListIdParameters);
        /// <summary>
        /// Each Collect method deletes at most one batch of a report's rows per call (1000 in
        /// SqlEntityReportDatabaseProvider).
        /// </summary>
        string CollectTimelineGarbageSql();
        string CollectFolderGarbageSql();
        string CollectGroupGarbageSql();
        string CollectGroupListGarbageSql();
        string CollectGroupListItemGarbageSql();
    }
}
