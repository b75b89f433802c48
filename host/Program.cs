/*
 * Boots the storage host. It reads the settings file, upgrades the document and report schemas of
 * the PostgreSQL database that file names, then builds and starts the storage services. It then
 * waits for Ctrl+C, stops the services and only after that closes the connection pool. Both schema
 * upgrades finish before StorageServices is built.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Shared.Storage.DatabaseRegistry;
using Shared.Storage.Databases.Sql;
using Shared.Storage.DatabaseVersioning;
using Shared.Storage.DocumentDb.Sql;
using Shared.Storage.Reporting.ActivityReport.Sql;

namespace Shared.Storage.Host
{
    /// <summary>Starts the storage on the PostgreSQL database that its settings file names, and runs until Ctrl+C.</summary>
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            // The first argument, when given, is the settings path; otherwise settings.json beside
            // the executable is read, and a missing file ends start-up with the file read's
            // exception.
            var settingsPath = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "settings.json");
            var appSettings = new GlobalAppSettings(new DynamicSettings(File.ReadAllText(settingsPath)));
            var connectionInfo = appSettings.GetSnapshot().GetConnectionInfo(null);

            using var databaseProvider = new PostgreSqlDatabaseProvider();
            var database = databaseProvider.GetDatabase(connectionInfo);
            // Each schema is upgraded under its own registry name, the document schema before the
            // report one, using the updater lists built below.
            await new DatabaseRegistryTable().UpgradeAsync(database, "Document", CreateDocumentDbVersionUpdaters(), CancellationToken.None).ConfigureAwait(false);
            await new DatabaseRegistryTable().UpgradeAsync(database, "Report", CreateReportDbVersionUpdaters(), CancellationToken.None).ConfigureAwait(false);

            var storage = new StorageServices(appSettings, databaseProvider, connectionInfo);

            using (var connection = await database.OpenConnectionAsync(CancellationToken.None).ConfigureAwait(false))
            {
                // Prints the server's reply to the provider's server-info query; this connection
                // is disposed before any service starts.
                Console.WriteLine(await connection.ExecuteScalarAsync(databaseProvider.GetServerInfoSql(), CancellationToken.None).ConfigureAwait(false));
            }
            var environment = await storage.StartAsync(CancellationToken.None).ConfigureAwait(false);
            Console.WriteLine($"Environment {environment.Environment.EnvironmentId} recorded as {environment.GetDisplayName()}; {storage.StartupServices.Length} services started.");
            Console.WriteLine("Storage ready. Press Ctrl+C to stop.");

            var stopped = new TaskCompletionSource();
            Console.CancelKeyPress += (_, e) =>
            {
                // Cancelling the event keeps the process alive so the shutdown below can run;
                // TrySetResult makes a second Ctrl+C harmless.
                e.Cancel = true;
                stopped.TrySetResult();
            };
            await stopped.Task.ConfigureAwait(false);

            await storage.StopAsync(CancellationToken.None).ConfigureAwait(false);
            // Runs only after every service's StopAsync has returned, so the services stop while
            // the pool is still open; the provider itself is disposed when Main returns.
            await databaseProvider.CloseConnectionPoolAsync(CancellationToken.None).ConfigureAwait(false);
            Console.WriteLine("Storage stopped.");
        }

        /// <summary>
        /// Listed in ascending order of the versions in their names, each given the same "Key"
        /// argument.
        /// </summary>
        public static ISqlDatabaseVersionUpdater[] CreateDocumentDbVersionUpdaters() => new ISqlDatabaseVersionUpdater[]
        {
            new SqlDocumentDbVersionUpdater_1_0_0_0("Key"),
            new SqlDocumentDbVersionUpdater_1_0_1_0("Key"),
            new SqlDocumentDbVersionUpdater_1_0_3_0("Key"),
            new SqlDocumentDbVersionUpdater_1_0_5_0("Key"),
            new SqlDocumentDbVersionUpdater_1_0_6_0("Key"),
            new SqlDocumentDbVersionUpdater_1_0_7_0("Key"),
            new SqlDocumentDbVersionUpdater_1_0_8_0("Key")
        };

        public static ISqlDatabaseVersionUpdater[] CreateReportDbVersionUpdaters() => new ISqlDatabaseVersionUpdater[]
        {
            new SqlReportDbVersionUpdater_1_0_0_0(StorageServices.ReportTablePrefix)
        };
    }
}
