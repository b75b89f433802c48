/*
 * Gives each test class that uses it a throwaway PostgreSQL database. InitializeAsync creates a
 * uniquely named database over a server connection, opens it through the provider and runs the
 * Document and Report version updaters on it, so tests start on a current schema. DisposeAsync
 * disposes the provider and then drops the database. Tests use ConnectionInfo, Database and
 * DocumentDatabase directly, or call CreateStorage for a full set of host services.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Npgsql;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Shared.Storage.DatabaseRegistry;
using Shared.Storage.Databases.Sql;
using Shared.Storage.DocumentDb;
using Shared.Storage.DocumentDb.Sql;
using Shared.Storage.Host;
using Shared.Storage.Sequences;
using Xunit;

namespace Shared.Storage.Tests
{
    /// <summary>A PostgreSQL database of its own, brought up to date by the document updaters, dropped at the end.</summary>
    public class DatabaseFixture : IAsyncLifetime
    {
        public const string ServerConnectionString = "Host=localhost;Port=5432;Username=postgres;Password=postgres";

        /// <summary>
        /// Format "N" gives a GUID without dashes, keeping the name a valid unquoted identifier for
        /// the create and drop statements it is pasted into.
        /// </summary>
        public string DatabaseName { get; } = "storage_test_" + Guid.NewGuid().ToString("N");
        public SqlConnectionInfo ConnectionInfo { get; private set; }
        public PostgreSqlDatabaseProvider DatabaseProvider { get; } = new PostgreSqlDatabaseProvider();
        public ISqlDatabase Database { get; private set; }
        public SqlDocumentDatabase DocumentDatabase { get; } = new SqlDocumentDatabase(new SqlDocumentDatabaseProvider(), new SqlSequence());

        public virtual async Task InitializeAsync()
        {
            await ExecuteOnServerAsync("create database " + DatabaseName);
            ConnectionInfo = new SqlConnectionInfo(ServerConnectionString + ";Database=" + DatabaseName, null, null);
            Database = DatabaseProvider.GetDatabase(ConnectionInfo);
            // Both schemas are upgraded on the new database before any test uses it.
            await new DatabaseRegistryTable().UpgradeAsync(Database, "Document", Program.CreateDocumentDbVersionUpdaters(), CancellationToken.None);
            await new DatabaseRegistryTable().UpgradeAsync(Database, "Report", Program.CreateReportDbVersionUpdaters(), CancellationToken.None);
        }

        /// <summary>The host's stores and services on this database, with app settings of their own.</summary>
        public StorageServices CreateStorage(string settingsJson = "{}")
        {
            // Each call builds new services with their own settings, sharing this fixture's
            // provider and connection info.
            return new StorageServices(new GlobalAppSettings(new DynamicSettings(settingsJson)), DatabaseProvider, ConnectionInfo);
        }

        public async Task DisposeAsync()
        {
            DatabaseProvider.Dispose();
            // "with (force)" makes PostgreSQL end sessions still connected, so the drop doesn't
            // fail on a connection left open.
            await ExecuteOnServerAsync($"drop database if exists {DatabaseName} with (force)");
        }

        private static async Task ExecuteOnServerAsync(string sql)
        {
            // Server-level statements go to the postgres database with pooling off, so the
            // connection really closes when disposed instead of returning to a pool.
            await using var connection = new NpgsqlConnection(ServerConnectionString + ";Database=postgres;Pooling=false");
            await connection.OpenAsync();
            await using var command = new NpgsqlCommand(sql, connection);
            await command.ExecuteNonQueryAsync();
        }
    }
}
