/*
 * Tests how database connection settings are merged and how the PostgreSQL connection pool
 * behaves. The first test builds app settings from JSON with a common database section and a
 * section for one database type. It then checks which values win, how the pool is named and that
 * the password stays out of the printed form. The second test opens a real connection on the
 * fixture database. It checks that pausing waits for held connections, that new opens stay pending
 * until the pool resumes, and that a closed provider refuses further use.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Shared.Storage.Databases.Sql;
using Xunit;

namespace Shared.Storage.Tests
{
    public class ConnectionTests : IClassFixture<DatabaseFixture>
    {
        private static readonly CancellationToken None = CancellationToken.None;
        private readonly DatabaseFixture _fixture;

        public ConnectionTests(DatabaseFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void ConnectionInfoMergesTheDatabaseTypeSettingsOverTheCommonOnes()
        {
            // The postgreSql section overrides only schema and maxConnections. The connection
            // string, password and idle time come from the common section, and MaxConnectionAge,
            // set nowhere, stays null.
            var snapshot = new GlobalAppSettings(new DynamicSettings(
                "{\"database\": {\"connectionString\": \"Host=common\", \"passwordu\": \"secret\", \"schema\": \"common\", \"connectionPool\": {\"minConnections\": 2, \"maxConnections\": 3, \"maxConnectionIdleTime\": 60}}," +
                " \"postgreSql\": {\"database\": {\"schema\": \"own\", \"connectionPool\": {\"maxConnections\": 5}}}}")).GetSnapshot();

            var connectionInfo = snapshot.GetConnectionInfo("PostgreSql");
            Assert.Equal(("Host=common", "secret", "postgreSql", 5, TimeSpan.FromSeconds(60), (TimeSpan?)null),
                (connectionInfo.ConnectionString, connectionInfo.Password, connectionInfo.ConnectionPoolInfo.Name, connectionInfo.ConnectionPoolInfo.MaxConnections,
                    connectionInfo.ConnectionPoolInfo.MaxConnectionIdleTime, connectionInfo.ConnectionPoolInfo.MaxConnectionAge));
            // With no database type the pool is named "(root)"; with PostgreSql it took the
            // section name "postgreSql".
            Assert.Equal("(root)", snapshot.GetConnectionInfo(null).ConnectionPoolInfo.Name);
            // A setting the type's section doesn't override, such as schema for SqlServer, falls
            // back to the common value.
            Assert.Equal("own", snapshot.GetDatabaseSetting("PostgreSql", "schema"));
            Assert.Equal("common", snapshot.GetDatabaseSetting("SqlServer", "schema"));
            // With empty settings there is no pool section, so ConnectionPoolInfo is null rather
            // than a default.
            Assert.Null(new GlobalAppSettings(new DynamicSettings("{}")).GetSnapshot().GetConnectionInfo(null).ConnectionPoolInfo);
            // The password embedded in the connection string must not appear in ToString.
            Assert.DoesNotContain("secret", connectionInfo.WithConnectionString("Host=common;Password=secret").ToString());
            Assert.Equal(2, snapshot.Get<ConnectionSettingsDto>("database").ConnectionPool.MinConnections);
        }

        [Fact]
        public async Task PausedPoolWaitsForItsConnectionsAndHandsOutNoneUntilResumed()
        {
            using var provider = new PostgreSqlDatabaseProvider();
            var database = provider.GetDatabase(_fixture.ConnectionInfo);
            var connection = await database.OpenConnectionAsync(None);

            // The pause must not complete while the connection opened above is still held; the 100
            // ms delay only gives it time to complete if it wrongly would. Disposing the
            // connection lets the pause finish.
            var paused = provider.PauseConnectionPoolAsync(None);
            await Task.Delay(100);
            Assert.False(paused.IsCompleted);
            connection.Dispose();
            await paused;

            // While the pool is paused, even a fresh database handle cannot open a connection; the
            // open completes only after ResumeConnectionPool.
            var opening = provider.GetDatabase(_fixture.ConnectionInfo).OpenConnectionAsync(None);
            await Task.Delay(100);
            Assert.False(opening.IsCompleted);
            provider.ResumeConnectionPool();
            using (var opened = await opening)
            {
                Assert.Equal(1, (await opened.ExecuteScalarAsync("select 1", None)).AsInt32());
            }

            // After closing, the provider throws InvalidOperationException both for new handles
            // and for transactions on a handle obtained earlier.
            await provider.CloseConnectionPoolAsync(None);
            Assert.Throws<InvalidOperationException>(() => provider.GetDatabase(_fixture.ConnectionInfo));
            await Assert.ThrowsAsync<InvalidOperationException>(() => database.StartTransactionAsync(None));
        }
    }
}
