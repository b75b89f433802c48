/*
 * Builds the environment table's SQL from a table name prefix.
 */
using System.Collections.Generic;
using System.Linq;
using Shared.Storage.Databases;

namespace Shared.Storage.Reporting.EnvironmentReporting.Sql
{
    public class SqlEnvironmentReportDatabaseProvider : ISqlEnvironmentReportDatabaseProvider
    {
        public DbTable EnvironmentTable { get; }

        public SqlEnvironmentReportDatabaseProvider(string tablePrefix)
        {
            EnvironmentTable = EnvironmentReportTables.EnvironmentTable(tablePrefix);
        }

        /// <summary>
        /// EnvironmentId is the primary key, so inserting an id that already has a row fails;
        /// UpdatedUtcTime and Timestamp must not be null.
        /// </summary>
        public static string CreateTablesSql(string tablePrefix)
        {
            return $"create table {tablePrefix}Environment (EnvironmentId text not null primary key, DeviceName text, DeviceDisplayName text, " +
                "UpdatedUtcTime timestamp not null, Timestamp text not null, Other text);";
        }

        public string GetAllEnvironmentsSql()
        {
            // GetEnvironmentsAsync reads these columns by position, so their order must not
            // change.
            return $"select EnvironmentId, DeviceName, DeviceDisplayName, UpdatedUtcTime, Timestamp, Other from {EnvironmentTable.Name} ";
        }

        public string UpdateEnvironmentSql()
        {
            // Matches on the primary key, so the affected count is zero or one, and the caller
            // treats anything but one as a failure.
            return $"update {EnvironmentTable.Name} set DeviceName = @DeviceName, DeviceDisplayName = @DeviceDisplayName, UpdatedUtcTime = @UpdatedUtcTime, Timestamp = @Timestamp, Other = @Other where EnvironmentId = @EnvironmentId";
        }

        public string DeleteEnvironmentsSql(IEnumerable<string> environmentIdParameters)
        {
            // Turns parameter names into an IN list; for example EnvironmentId0 and EnvironmentId1
            // give "in (@EnvironmentId0, @EnvironmentId1)".
            return $"delete from {EnvironmentTable.Name} where EnvironmentId in ({string.Join(", ", environmentIdParameters.Select(p => "@" + p))})";
        }

        public string DeleteAllEnvironmentsSql()
        {
            return $"delete from {EnvironmentTable.Name}";
        }
    }
}
