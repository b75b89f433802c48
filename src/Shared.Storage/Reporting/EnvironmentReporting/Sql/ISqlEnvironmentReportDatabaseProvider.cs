/*
 * Supplies the environment table and the SQL texts that SqlEnvironmentReportDatabase runs against
 * it; deletes take the names of id parameters.
 */
using System.Collections.Generic;
using Shared.Storage.Databases;

namespace Shared.Storage.Reporting.EnvironmentReporting.Sql
{
    public interface ISqlEnvironmentReportDatabaseProvider
    {
        DbTable EnvironmentTable { get; }
        string GetAllEnvironmentsSql();
        string UpdateEnvironmentSql();
        string DeleteEnvironmentsSql(IEnumerable<string> environmentIdParameters);
        string DeleteAllEnvironmentsSql();
    }
}
