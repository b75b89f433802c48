/*
 * Describes the user table used for bulk inserts: its name, formed from a prefix, and its columns
 * in the order that insert rows give their values.
 */
using System;
using Shared.Storage.Databases;

namespace Shared.Storage.Reporting.UserReporting.Sql
{
    public static class UserReportTables
    {
        /// <summary>
        /// The order must match the DbRow.Create call in CreateUsersAsync and the columns of
        /// CreateTablesSql.
        /// </summary>
        private static readonly DbColumn[] UserTableColumns =
        {
            DbColumn.Create<int>("UserId"),
            DbColumn.Create<string>("Username"),
            DbColumn.Create<string>("DisplayName"),
            DbColumn.Create<DateTime>("UpdatedUtcTime"),
            DbColumn.Create<string>("Timestamp"),
            DbColumn.Create<string>("Other")
        };

        public static DbTable UserTable(string tablePrefix)
        {
            return DbTable.Create(tablePrefix + "User", UserTableColumns);
        }
    }
}
