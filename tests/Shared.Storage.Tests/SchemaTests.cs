/*
 * Exercises Document database versioning against the updater list from
 * Program.CreateDocumentDbVersionUpdaters. It covers the version check, which updaters get picked,
 * a real upgrade of the shared fixture database and the data patches each updater applies. All
 * tests share one DatabaseFixture database.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.DatabaseRegistry;
using Shared.Storage.Databases;
using Shared.Storage.DatabaseVersioning;
using Shared.Storage.Host;
using Xunit;

namespace Shared.Storage.Tests
{
    public class SchemaTests : IClassFixture<DatabaseFixture>
    {
        private static readonly CancellationToken None = CancellationToken.None;
        private readonly DatabaseFixture _fixture;

        public SchemaTests(DatabaseFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void VersionCheckAnswersUpgradeNotNeededOrIncompatible()
        {
            var updaters = Program.CreateDocumentDbVersionUpdaters();
            // Local helpers build a registry row for the Document database and a last-use row that
            // wraps a version string.
            DatabaseVersionRow Row(string version) => new DatabaseVersionRow("Document", Version.Parse(version));
            DatabaseLastUseRow LastUse(string version) => new DatabaseLastUseRow(new DatabaseLastUseDetails(version));

            Assert.Equal(DatabaseVersionCheckResult.UpgradeNeeded, SqlUpgradeHelper.CheckDatabaseVersion(null, null, updaters));
            Assert.Equal(DatabaseVersionCheckResult.UpgradeNeeded, SqlUpgradeHelper.CheckDatabaseVersion(Row("1.0.5.0"), null, updaters));
            Assert.Equal(DatabaseVersionCheckResult.UpgradeNotNeeded, SqlUpgradeHelper.CheckDatabaseVersion(Row("1.0.8.0"), null, updaters));
            Assert.Equal(DatabaseVersionCheckResult.UpgradeNeeded, SqlUpgradeHelper.CheckDatabaseVersion(Row("1.0.8.0"), LastUse("1.0.6.0"), updaters));
            Assert.Equal(DatabaseVersionCheckResult.IncompatibleVersion, SqlUpgradeHelper.CheckDatabaseVersion(Row("2.0.0.0"), null, updaters));

            Assert.Equal(updaters, SqlUpgradeHelper.GetUpgraders(null, null, updaters));
            Assert.Equal(new[] { "1.0.6.0", "1.0.7.0", "1.0.8.0" }, SqlUpgradeHelper.GetUpgraders(Row("1.0.8.0"), LastUse("1.0.5.0"), updaters).Select(u => u.Version.ToString()));
        }

        [Fact]
        public async Task UpgradedDatabaseIsLeftAsItIs()
        {
            var registry = new DatabaseRegistryTable();
            var row = await registry.UpgradeAsync(_fixture.Database, "Document", Program.CreateDocumentDbVersionUpdaters(), None);
            Assert.Equal(new Version(1, 0, 8, 0), row.Version);
            using var connection = await _fixture.Database.OpenConnectionAsync(None);
            // After the upgrade the registry holds seven Document rows and the Document table is
            // still empty.
            Assert.Equal(7, (await connection.ExecuteScalarAsync("select count(*) from DatabaseVersion where DatabaseName = 'Document'", None)).AsInt32());
            Assert.Equal(0, (await connection.ExecuteScalarAsync("select count(*) from Document", None)).AsInt32());
        }

        [Fact]
        public async Task PatchesMergeCategoriesAndDropTheStoredPassword()
        {
            using var transaction = await _fixture.Database.StartTransactionAsync(None);
            // The two Category rows differ only in Key case, and Id '2' has the later
            // UpdatedUtcTime. The Settings row's Content carries a password property.
            await transaction.ExecuteNonQueryAsync(
                "insert into Document (DocumentType, Id, Key, UpdatedUtcTime, Content) values " +
                "('Category', '1', 'Work', '2026-01-01', '{\"name\":\"Work\"}'), ('Category', '2', 'WORK', '2026-02-01', '{\"name\":\"WORK\"}'), " +
                "('CategoryGroup', 'g', 'g', '2026-01-01', '{}'), ('Settings', 'database', 's', '2026-01-01', '{\"password\":\"secret\",\"name\":\"main\"}')", None);
            // The group points at category '1' through IndexValue, so the merge has a reference to
            // move.
            await transaction.ExecuteNonQueryAsync("update Document set IndexValue = '1' where DocumentType = 'CategoryGroup'", None);
            // Patch is called directly on each updater in list order, without any version check.
            foreach (var updater in Program.CreateDocumentDbVersionUpdaters())
                updater.Patch(transaction, "Document");

            // After patching, one Category remains: the later row '2'. The group's IndexValue has
            // moved from '1' to '2', and the password has left the settings Content while name is
            // kept.
            Assert.Equal(new[] { "2", "WORK", "{\"name\":\"WORK\"}" },
                transaction.EnumerateValues("select Id, Key, Content from Document where DocumentType = 'Category'").Single().Select(v => v.AsString()));
            Assert.Equal("2", (await transaction.ExecuteScalarAsync("select IndexValue from Document where DocumentType = 'CategoryGroup'", None)).AsString());
            Assert.Equal("{\"name\":\"main\"}", (await transaction.ExecuteScalarAsync("select Content from Document where Id = 'database'", None)).AsString());
        }
    }
}
