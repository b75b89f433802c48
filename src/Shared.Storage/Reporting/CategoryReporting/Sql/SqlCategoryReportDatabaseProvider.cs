/*
 * Builds the SQL text for the category report tables from a table prefix and holds the matching
 * table descriptions. CreateTablesSql is static, so the version updater can call it with only a
 * prefix. The instance methods take table names from CategoryTable and CategoryGroupTable.
 */
using System.Collections.Generic;
using System.Linq;
using Shared.Storage.Databases;

namespace Shared.Storage.Reporting.CategoryReporting.Sql
{
    public class SqlCategoryReportDatabaseProvider : ISqlCategoryReportDatabaseProvider
    {
        public DbTable CategoryTable { get; }
        public DbTable CategoryGroupTable { get; }

        public SqlCategoryReportDatabaseProvider(string tablePrefix)
        {
            CategoryTable = CategoryReportTables.CategoryTable(tablePrefix);
            CategoryGroupTable = CategoryReportTables.CategoryGroupTable(tablePrefix);
        }

        /// <summary>
        /// Category is keyed by CategoryId, and CategoryGroup by the TimelineType and KeyHash pair
        /// with an index on CategoryId; GroupType is smallint and receives the byte value.
        /// </summary>
        public static string CreateTablesSql(string tablePrefix)
        {
            return $"create table {tablePrefix}Category (CategoryId int not null primary key, Name text, " +
                "UpdatedUtcTime timestamp not null, Timestamp text not null, Other text); " +
                $"create table {tablePrefix}CategoryGroup (TimelineType text not null, KeyHash text not null, CategoryId int not null, Key text, Name text, GroupType smallint not null, " +
                "UpdatedUtcTime timestamp not null, Timestamp text not null, Other text, primary key (TimelineType, KeyHash)); " +
                $"create index on {tablePrefix}CategoryGroup (CategoryId);";
        }

        public string GetAllCategoriesSql()
        {
            // Column order here sets the positions GetCategoriesAsync reads.
            return $"select CategoryId, Name, UpdatedUtcTime, Timestamp, Other from {CategoryTable.Name} ";
        }

        public string GetAllCategoryGroupsSql()
        {
            // Column order here sets the positions GetCategoryGroupsAsync reads.
            return $"select TimelineType, KeyHash, CategoryId, Key, Name, GroupType, UpdatedUtcTime, Timestamp, Other from {CategoryGroupTable.Name} ";
        }

        public string UpdateCategorySql()
        {
            // Placeholders must match the names bound in UpdateCategoriesAsync.
            return $"update {CategoryTable.Name} set Name = @Name, UpdatedUtcTime = @UpdatedUtcTime, Timestamp = @Timestamp, Other = @Other where CategoryId = @CategoryId";
        }

        public string UpdateCategoryGroupSql()
        {
            // Placeholders must match the names bound in UpdateCategoryGroupsAsync.
            return $"update {CategoryGroupTable.Name} set CategoryId = @CategoryId, Key = @Key, Name = @Name, GroupType = @GroupType, UpdatedUtcTime = @UpdatedUtcTime, Timestamp = @Timestamp, Other = @Other " +
                "where TimelineType = @TimelineType and KeyHash = @KeyHash";
        }

        public string DeleteCategoriesSql(IEnumerable<string> categoryIdParameters)
        {
            // Parameter names arrive without @; e.g. CategoryId0 and CategoryId1 give "in
            // (@CategoryId0, @CategoryId1)". UpdateReportAsync calls this only for a non-empty
            // list.
            return $"delete from {CategoryTable.Name} where CategoryId in ({string.Join(", ", categoryIdParameters.Select(p => "@" + p))})";
        }

        public string DeleteCategoryGroupsSql(IEnumerable<(string TimelineTypeParameter, string KeyHashParameter)> keyParameters)
        {
            // Matches the key pair as a row value, e.g. "(TimelineType, KeyHash) in
            // ((@TimelineType0, @KeyHash0))".
            return $"delete from {CategoryGroupTable.Name} where (TimelineType, KeyHash) in ({string.Join(", ", keyParameters.Select(p => "(@" + p.TimelineTypeParameter + ", @" + p.KeyHashParameter + ")"))})";
        }

        /// <summary>
        /// With no where clause this removes every row; DeleteReportAsync uses it when the whole
        /// report goes.
        /// </summary>
        public string DeleteAllCategoriesSql()
        {
            return $"delete from {CategoryTable.Name}";
        }

        public string DeleteAllCategoryGroupsSql()
        {
            return $"delete from {CategoryGroupTable.Name}";
        }
    }
}
