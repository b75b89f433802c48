/*
 * Creates all report tables as the database's first schema version and records that version.
 * Upgrade joins the create-table scripts of six report providers, all built from one table prefix.
 * It runs them as a single command on the caller's transaction and then returns the row produced
 * by the setDatabaseVersion callback. Patch does nothing, which fits ContainsPatch being false.
 */
using System;
using System.Threading;
using Shared.Storage.DatabaseRegistry;
using Shared.Storage.DatabaseVersioning;
using Shared.Storage.Databases;
using Shared.Storage.Reporting.CategoryReporting.Sql;
using Shared.Storage.Reporting.EnvironmentReporting.Sql;
using Shared.Storage.Reporting.Sql;
using Shared.Storage.Reporting.TeamReporting.Sql;
using Shared.Storage.Reporting.UserReporting.Sql;

namespace Shared.Storage.Reporting.ActivityReport.Sql
{
    /// <summary>Creates the report tables: report rows and their entities, activities and group times, and the team, user, environment and category reports.</summary>
    public class SqlReportDbVersionUpdater_1_0_0_0 : ISqlDatabaseVersionUpdater
    {
        public Version Version { get; } = new Version(1, 0, 0, 0);

        public bool ContainsPatch { get; } = false;

        /// <summary>
        /// Prepended to every table name the scripts create; the providers that later read these
        /// tables build their names from a prefix as well.
        /// </summary>
        private readonly string _tablePrefix;

        public SqlReportDbVersionUpdater_1_0_0_0(string tablePrefix)
        {
            _tablePrefix = tablePrefix;
        }

        public DatabaseVersionRow Upgrade(
            IDatabaseQueryable queryable,
            DatabaseRegistryTable registryTable,
            string databaseName,
            DatabaseVersionRow latestVersionRow,
            SetDatabaseVersion setDatabaseVersion)
        {
            // Checked before any SQL runs, so a non-transactional queryable gets an
            // ArgumentException and leaves the database untouched.
            if (!(queryable is IDatabaseTransaction))
                throw new ArgumentException("Queryable must be transactional.");

            // Wait blocks until the whole script finishes, and a failure reaches the caller
            // wrapped in an AggregateException.
            queryable.ExecuteNonQueryAsync(
                SqlEntityReportDatabaseProvider.CreateTablesSql(_tablePrefix) +
                SqlActivityReportDatabaseProvider.CreateTablesSql(_tablePrefix) +
                TeamReportSchema.CreateTablesSql(_tablePrefix) +
                SqlUserReportDatabaseProvider.CreateTablesSql(_tablePrefix) +
                SqlEnvironmentReportDatabaseProvider.CreateTablesSql(_tablePrefix) +
                SqlCategoryReportDatabaseProvider.CreateTablesSql(_tablePrefix),
                CancellationToken.None).Wait();

            // The version row is written through the same queryable that created the tables.
            return setDatabaseVersion(queryable, databaseName, Version);
        }

        public void Patch(IDatabaseQueryable queryable, string databaseName)
        {
        }
    }
}
