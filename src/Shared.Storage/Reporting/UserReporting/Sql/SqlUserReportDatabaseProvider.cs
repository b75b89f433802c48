/*
 * Builds the user table description and its SQL from a table prefix. The prefix is placed directly
 * in the SQL text, while user values go in as named parameters.
 */
using System.Collections.Generic;
using System.Linq;
using Shared.Storage.Databases;

namespace Shared.Storage.Reporting.UserReporting.Sql
{
    public class SqlUserReportDatabaseProvider : ISqlUserReportDatabaseProvider
    {
        public DbTable UserTable { get; }

        public SqlUserReportDatabaseProvider(string tablePrefix)
        {
            UserTable = UserReportTables.UserTable(tablePrefix);
        }

        /// <summary>
        /// Column order matches UserReportTables and the select below; for example, the prefix "R_"
        /// gives the table R_User.
        /// </summary>
        public static string CreateTablesSql(string tablePrefix)
        {
            return $"create table {tablePrefix}User (UserId int not null primary key, Username text, DisplayName text, " +
                "UpdatedUtcTime timestamp not null, Timestamp text not null, Other text);";
        }

        public string GetAllUsersSql()
        {
            // Columns are listed in the order that GetUsersAsync reads them by index.
            return $"select UserId, Username, DisplayName, UpdatedUtcTime, Timestamp, Other from {UserTable.Name} ";
        }

        public string UpdateUserSql()
        {
            // Parameter names must match those set in UpdateUsersAsync; matching on UserId lets
            // the caller check that exactly one row changed.
            return $"update {UserTable.Name} set Username = @Username, DisplayName = @DisplayName, UpdatedUtcTime = @UpdatedUtcTime, Timestamp = @Timestamp, Other = @Other where UserId = @UserId";
        }

        public string DeleteUsersSql(IEnumerable<string> userIdParameters)
        {
            // Example: the names UserId0 and UserId1 give "where UserId in (@UserId0, @UserId1)";
            // the caller only passes non-empty batches.
            return $"delete from {UserTable.Name} where UserId in ({string.Join(", ", userIdParameters.Select(p => "@" + p))})";
        }

        public string DeleteAllUsersSql()
        {
            return $"delete from {UserTable.Name}";
        }
    }
}
