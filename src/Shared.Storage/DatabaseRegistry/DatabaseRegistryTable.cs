/*
 * Brings a SQL database up to the newest version its updaters know and records each version
 * reached in the DatabaseVersion table. UpgradeAsync creates that table if absent, reads the
 * highest recorded version for the database name, and lets SqlUpgradeHelper decide whether and
 * which updaters run. Each chosen updater runs in its own transaction and is handed
 * SetDatabaseVersion as a callback. That callback inserts a row rather than updating one, so the
 * table keeps every version reached and the current one is the highest.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;
using Shared.Storage.DatabaseVersioning;

namespace Shared.Storage.DatabaseRegistry
{
    /// <summary>The table DatabaseVersion: each version a database was brought to by its version updaters.</summary>
    public class DatabaseRegistryTable
    {
        /// <summary>Runs the updaters (ordered by version) that the database needs, each in its own transaction.</summary>
        public async Task<DatabaseVersionRow> UpgradeAsync(ISqlDatabase database, string databaseName, ISqlDatabaseVersionUpdater[] updaters, CancellationToken cancellationToken)
        {
            DatabaseVersionRow latestVersionRow;
            // This connection is closed before the updaters run; each updater gets a transaction
            // of its own instead.
            using (var connection = await database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                // Runs on every call; "if not exists" leaves an existing table and its rows as
                // they are.
                await connection.ExecuteScriptAsync(
                    "create table if not exists DatabaseVersion (DatabaseName text not null, Version text not null, UpdatedUtcTime timestamp not null)",
                    cancellationToken).ConfigureAwait(false);
                // Null when no row exists for this database name.
                latestVersionRow = GetLatestVersionRow(connection, databaseName);
            }

            // Any result other than the two handled here falls through to the upgrade loop below.
            switch (SqlUpgradeHelper.CheckDatabaseVersion(latestVersionRow, null, updaters))
            {
                case DatabaseVersionCheckResult.IncompatibleVersion:
                    throw new InvalidOperationException($"Database '{databaseName}' has version {latestVersionRow.Version}, which this program does not know.");
                case DatabaseVersionCheckResult.UpgradeNotNeeded:
                    return latestVersionRow;
            }

            foreach (var updater in SqlUpgradeHelper.GetUpgraders(latestVersionRow, null, updaters))
            {
                using var transaction = await database.StartTransactionAsync(cancellationToken).ConfigureAwait(false);
                // The transaction is passed as the queryable, so an updater that writes its
                // version row with SetDatabaseVersion on it commits that row together with its
                // changes. The returned row becomes the starting point for the next updater.
                latestVersionRow = updater.Upgrade(transaction, this, databaseName, latestVersionRow, SetDatabaseVersion);
                // If an updater throws, Commit is skipped, while earlier updaters are already
                // committed, so the recorded version is the last one fully reached.
                transaction.Commit();
            }
            return latestVersionRow;
        }

        private DatabaseVersionRow GetLatestVersionRow(IDatabaseQueryable queryable, string databaseName)
        {
            var version = queryable
                .EnumerateValues("select Version from DatabaseVersion where DatabaseName = @DatabaseName", DbQueryParameter.Create("DatabaseName", databaseName))
                .Select(r => Version.Parse(r[0].AsString()))
                .Max();
            return version == null ? null : new DatabaseVersionRow(databaseName, version);
        }

        /// <summary>
        /// Matches the SetDatabaseVersion delegate so it can be handed to updaters; description and
        /// details are accepted but not written.
        /// </summary>
        private DatabaseVersionRow SetDatabaseVersion(IDatabaseQueryable queryable, string databaseName, Version version, string description = null, string details = null)
        {
            // Blocks with Wait because the delegate is synchronous; the row is stamped with the
            // current UTC time.
            queryable.ExecuteNonQueryAsync(
                "insert into DatabaseVersion (DatabaseName, Version, UpdatedUtcTime) values (@DatabaseName, @Version, @UpdatedUtcTime)",
                new[]
                {
                    DbQueryParameter.Create("DatabaseName", databaseName),
                    DbQueryParameter.Create("Version", version.ToString()),
                    DbQueryParameter.Create("UpdatedUtcTime", DateTime.UtcNow)
                },
                CancellationToken.None).Wait();
            return new DatabaseVersionRow(databaseName, version);
        }
    }
}
