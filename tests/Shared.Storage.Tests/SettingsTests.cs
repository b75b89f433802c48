/*
 * Covers settings persistence. Settings written through one StorageServices instance are read by a
 * fresh one on the same fixture database. The database settings source stores scoped settings and
 * publishes them to subscribers. Stale settings updates are rejected, and scoped ids round-trip
 * through ScopedSettingsIdParser. CreateStorage takes a JSON settings string.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Shared.Storage.AppSettings;
using Shared.Storage.Users;
using Xunit;

namespace Shared.Storage.Tests
{
    public class SettingsTests : IClassFixture<DatabaseFixture>
    {
        private static readonly CancellationToken None = CancellationToken.None;
        private readonly DatabaseFixture _fixture;

        public SettingsTests(DatabaseFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public async Task SavedSettingsReachTheAppSettingsOfTheNextStart()
        {
            // Both instances get JSON saying deviceName is 'file', so reading 'database' later
            // shows the value came from what the first instance stored.
            var storage = _fixture.CreateStorage("{\"environment\":{\"deviceName\":\"file\"}}");
            await storage.StartAsync(None);
            // The tag that starts with a colon is stored as given.
            var shortcut = new TagShortcut { Tags = new[] { "Project", ":billable" }, Key = '1', Color = "#fff" };
            storage.AppSettings.SetTaggingKeyShortcuts(new[] { shortcut });
            storage.AppSettings.Update("environment.deviceName", "database", true);
            await storage.StopAsync(None);

            var next = _fixture.CreateStorage("{\"environment\":{\"deviceName\":\"file\"}}");
            await next.StartAsync(None);
            var snapshot = next.AppSettings.GetSnapshot();
            Assert.Equal(new[] { "Project", ":billable" }, snapshot.GetTaggingKeyShortcuts().Single().Tags);
            Assert.Equal("database", snapshot.Get<string>("environment.deviceName"));
            // Only the Global keys 'environment' and 'tagging' are stored: one per top-level
            // section touched, not one per leaf path.
            Assert.Equal(new[] { "environment", "tagging" }, (await next.SettingsDatabase.GetAsync(None)).Where(s => s.Id.Scope.Equals(SettingsScope.Global)).Select(s => s.Id.Key).OrderBy(k => k));
            await next.StopAsync(None);
        }

        [Fact]
        public async Task SourceStoresEachScopeAndPublishesOnlyChanges()
        {
            var source = _fixture.CreateStorage().DatabaseSettingsSource;
            var published = 0;
            // Counts how many times the source publishes.
            using var subscription = source.Subscribe(_ => published++);
            await source.UpdateAsync(new[] { new ScopedDynamicSettings(SettingsScope.Global, new DynamicSettings("{\"a\":{\"b\":1}}")) }, None);
            // The refresh after the update publishes nothing new, so the count stays at 1.
            await source.RefreshAsync(None);
            Assert.Equal(1, published);
            // The JSON integer 1 is read back as a long.
            Assert.Equal(1L, source.Settings.Single().Settings.Get("a.b"));

            var user = new SettingsScope("user", "7");
            await source.UpdateAsync(new[] { new ScopedDynamicSettings(user, new DynamicSettings("{\"c\":3}")) }, None);
            // A separate storage instance reads what reached the database. The user scope is
            // formatted as type, id and key joined by slashes.
            Assert.Equal(new[] { "user/7/c" }, (await _fixture.CreateStorage().SettingsDatabase.GetAsync(None)).Select(s => ScopedSettingsIdParser.Format(s.Id)));
            Assert.Equal(2, published);
        }

        [Fact]
        public async Task StaleSettingsAreNotStored()
        {
            var database = _fixture.CreateStorage().SettingsDatabase;
            var id = new ScopedSettingsId(new SettingsScope("user", "stale"), "key");
            // The first array holds new settings and the second holds updates, and the call
            // returns the stored versions. The third call updates from the original snapshot again
            // after it has already been replaced by "2", so DBConcurrencyException is expected.
            var created = (await database.UpdateAsync(new[] { ScopedSettings.CreateNew(id, "1") }, new ScopedSettings[0], new ScopedSettings[0], None)).Single();
            await database.UpdateAsync(new ScopedSettings[0], new[] { created.Update("2") }, new ScopedSettings[0], None);

            await Assert.ThrowsAsync<DBConcurrencyException>(() => database.UpdateAsync(new ScopedSettings[0], new[] { created.Update("3") }, new ScopedSettings[0], None));
        }

        [Fact]
        public void ScopedIdsAreParsedAndFormatted()
        {
            // A key with no slash is Global, and formatting a Global id gives the bare key. Null
            // parses to null, and a two-segment id throws ArgumentException.
            Assert.Equal(new ScopedSettingsId(SettingsScope.Global, "key"), ScopedSettingsIdParser.Parse("key"));
            Assert.Equal(new ScopedSettingsId(new SettingsScope("user", "7"), "key"), ScopedSettingsIdParser.Parse("user/7/key"));
            Assert.Equal("user/7/key", ScopedSettingsIdParser.Format(ScopedSettingsIdParser.Parse("user/7/key")));
            Assert.Equal("key", ScopedSettingsIdParser.Format(new ScopedSettingsId(SettingsScope.Global, "key")));
            Assert.Null(ScopedSettingsIdParser.Parse(null));
            Assert.Throws<ArgumentException>(() => ScopedSettingsIdParser.Parse("user/key"));
        }
    }
}
