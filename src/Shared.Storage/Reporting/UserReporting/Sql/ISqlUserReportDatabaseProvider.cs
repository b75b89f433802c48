/*
 * Supplies the user table and the SQL text that SqlUserReportDatabase runs to read, update and
 * delete user rows.
 */
using System.Collections.Generic;
using Shared.Storage.Databases;

namespace Shared.Storage.Reporting.UserReporting.Sql
{
    public interface ISqlUserReportDatabaseProvider
    {
        DbTable UserTable { get; }
        string GetAllUsersSql();
        string UpdateUserSql();
        string DeleteUsersSql(IEnumerable<string> userIdParameters);
        string DeleteAllUsersSql();
    }
}
