/*
 * Describes the environment table under a given name prefix.
 */
using System;
using Shared.Storage.Databases;

namespace Shared.Storage.Reporting.EnvironmentReporting.Sql
{
    public static class EnvironmentReportTables
    {
        /// <summary>
        /// Column order matches the values DbRow.Create gets in the inserts; Timestamp is stored as
        /// formatted text and Other as JSON text.
        /// </summary>
        private static readonly DbColumn[] EnvironmentTableColumns =
        {
            DbColumn.Create<string>("EnvironmentId"),
            DbColumn.Create<string>("DeviceName"),
            DbColumn.Create<string>("DeviceDisplayName"),
            DbColumn.Create<DateTime>("UpdatedUtcTime"),
            DbColumn.Create<string>("Timestamp"),
            DbColumn.Create<string>("Other")
        };

        public static DbTable EnvironmentTable(string tablePrefix)
        {
            return DbTable.Create(tablePrefix + "Environment", EnvironmentTableColumns);
        }
    }
}
