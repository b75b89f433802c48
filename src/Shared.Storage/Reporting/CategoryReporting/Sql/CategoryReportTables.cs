/*
 * Describes the two category report tables by name and ordered column list for row inserts. Each
 * name is the table prefix plus a fixed suffix. The column order matches the order of values in
 * the DbRow.Create calls of SqlCategoryReportDatabase.
 */
using System;
using Shared.Storage.Databases;

namespace Shared.Storage.Reporting.CategoryReporting.Sql
{
    public static class CategoryReportTables
    {
        /// <summary>
        /// Timestamp is stored as the text from RandomSequence.Format, and Other as JSON text.
        /// </summary>
        private static readonly DbColumn[] CategoryTableColumns =
        {
            DbColumn.Create<int>("CategoryId"),
            DbColumn.Create<string>("Name"),
            DbColumn.Create<DateTime>("UpdatedUtcTime"),
            DbColumn.Create<string>("Timestamp"),
            DbColumn.Create<string>("Other")
        };

        /// <summary>
        /// TimelineType and KeyHash are the two parts of CategoryGroupKey, and GroupType holds the
        /// enum as a byte.
        /// </summary>
        private static readonly DbColumn[] CategoryGroupTableColumns =
        {
            DbColumn.Create<string>("TimelineType"),
            DbColumn.Create<string>("KeyHash"),
            DbColumn.Create<int>("CategoryId"),
            DbColumn.Create<string>("Key"),
            DbColumn.Create<string>("Name"),
            DbColumn.Create<byte>("GroupType"),
            DbColumn.Create<DateTime>("UpdatedUtcTime"),
            DbColumn.Create<string>("Timestamp"),
            DbColumn.Create<string>("Other")
        };

        public static DbTable CategoryTable(string tablePrefix)
        {
            return DbTable.Create(tablePrefix + "Category", CategoryTableColumns);
        }

        public static DbTable CategoryGroupTable(string tablePrefix)
        {
            return DbTable.Create(tablePrefix + "CategoryGroup", CategoryGroupTableColumns);
        }
    }
}
