using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Shared.Storage.Databases.Sql.Timelines;
using Shared.Storage.Sequences;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using Shared.Storage.Timelines.Diagnostics;
using Xunit;

namespace Shared.Storage.Tests
{
    public class TimelineDatabaseTests : IClassFixture<DatabaseFixture>
    {
        private static readonly CancellationToken None = CancellationToken.None;
        private readonly DatabaseFixture _fixture;
        private readonly GlobalAppSettings _appSettings = new GlobalAppSettings(new DynamicSettings("{\"timeline\":{\"database\":{\"changeLogContentSize\":2,\"garbageCollectorInterval\":3600}}}"));
        private readonly PostgreSqlTimelineDatabaseProvider _provider;
        private readonly ChangeLogCache _changeLogCache = new ChangeLogCache();
        private readonly SqlTimelineDatabase _database;

        public TimelineDatabaseTests(DatabaseFixture fixture)
        {
            _fixture = fixture;
            _provider = new PostgreSqlTimelineDatabaseProvider(fixture.ConnectionInfo);
            _database = new SqlTimelineDatabase(_appSettings.GetSnapshot(), fixture.DatabaseProvider, _provider, fixture.DocumentDatabase, _changeLogCache, new SqlSequence());
        }

        private static Timeline NewTimeline(string key, RandomSequence lastChangeId)
        {
            return new Timeline(key, key + "-publish", "Activities", 7, "laptop", new ChangeLogSchema(new ChangeLogSchemaType("ManicTime/Applications", new Version(1, 0), new ChangeLogSchemaType("ManicTime/Generic/Group", new Version(1, 0), null))),
                null, TimelineUpdateProtocol.Changes, null,
                new ChangeLog(key + "-public", null, lastChangeId == null ? null : new RandomSequenceRange(new RandomSequence(1, 0), lastChangeId), null),
                new ChangeLog(key + "-private", null, null, null), null, null, null, new[] { new TimelineProperty("color", "red", DateTime.UtcNow, true) });
        }

        private static Change NewChange(int sequence, string entityType, string name)
        {
            return Change.CreateNew(new RandomSequence(sequence, sequence * 10), entityType, sequence, new EntityValues(new Dictionary<string, object> { ["name"] = name }));
        }

        private static TimelineHistoryEntry History(string key, string eventType)
        {
            return new TimelineHistoryEntry(0, key, key + "-publish", eventType, null, null, DateTime.UtcNow);
        }

        private async Task<string[]> GetTablesAsync()
        {
            using var connection = await _fixture.Database.OpenConnectionAsync(None);
            return connection.EnumerateValues(_provider.GetChangeLogTablesSql()).Select(r => (string)r[0]).ToArray();
        }

        [Fact]
        public async Task TimelinesAreSavedWithChangesReadCopiedAndDeleted()
        {
            var changes = new[] { NewChange(1, "Activity", "a"), NewChange(2, "Group", "g"), NewChange(3, "Activity", "b") };
            var created = NewTimeline("t1", changes.Last().ChangeId);
            var saved = await _database.SaveTimelineAsync(null, created, new Dictionary<string, Change[]> { ["t1-public"] = changes }, null, null, History("t1", "Created"), None);
            Assert.Equal(changes.Last().ChangeId, (await _database.GetTimelineAsync("t1", true, None)).PublicChangeLog.CommitedRange.To);
            Assert.Equal("red", saved.Properties["color"].Value);

            var more = new[] { NewChange(4, "Activity", "c") };
            var updated = saved.UpdateChangeLog(new ChangeLog("t1-public", null, new RandomSequenceRange(new RandomSequence(1, 0), more[0].ChangeId), saved.PublicChangeLog.Timestamp));
            updated = await _database.SaveTimelineAsync(saved, updated, new Dictionary<string, Change[]> { ["t1-public"] = more }, null, null, null, None);
            await Assert.ThrowsAsync<DBConcurrencyException>(() => _database.SaveTimelineAsync(saved, saved, null, null, null, null, None));
            await Assert.ThrowsAsync<InvalidOperationException>(() => _database.SaveTimelineAsync(updated, updated, new Dictionary<string, Change[]> { ["other"] = more }, null, null, null, None));

            Assert.Equal(new[] { "a", "g", "b", "c" }, (await _database.GetChangesAsync("t1-public", 1, 4, 10, None)).Select(c => c.NewValues.GetValueOrDefault<string>("name")));
            Assert.Equal(new[] { "g", "c" }, (await _database.GetChangesAsync("t1-public", new[] { 4, 2 }, None)).Select(c => c.NewValues.GetValueOrDefault<string>("name")));
            Assert.Equal(new[] { 20, 30 }, (await _database.GetChangeIdsAsync("t1-public", 2, 3, 10, None)).Select(c => c.RandomValue));
            Assert.Equal("Group", (await _database.GetChangesAsync("t1-public", 2, 2, 1, None)).Single().EntityType);

            var copy = await _database.CreateTimelineFromExistingChangeLogsAsync(NewTimeline("t2", more[0].ChangeId), History("t2", "Copied"),
                new Dictionary<string, string> { ["t2-public"] = "t1-public", ["t2-private"] = "t1-private" }, None);
            Assert.Equal(more[0].ChangeId, copy.PublicChangeLog.CommitedRange.To);
            Assert.Equal(new[] { "a", "g", "b", "c" }, (await _database.GetChangesAsync("t2-public", 1, 4, 10, None)).Select(c => c.NewValues.GetValueOrDefault<string>("name")));
            Assert.Equal(new[] { "t1", "t2" }, (await _database.GetTimelinesAsync(false, None)).Select(t => t.TimelineKey).OrderBy(k => k));

            await _database.DeleteTimelineAsync("t1", updated.Timestamp, History("t1", "Deleted"), None);
            Assert.Null(await _database.GetTimelineAsync("t1", true, None));
            Assert.Null(await _database.GetChangeLogAsync("t1-public", None));
            Assert.DoesNotContain(_provider.GetChangeLogChangeTableName("t1-public"), await GetTablesAsync());
            Assert.Equal(new[] { "Created", "Copied", "Deleted" }, (await _database.GetTimelineHistoryAsync(None)).Select(h => h.EventType));
            await _database.DeleteOldTimelineHistoryEntriesAsync(1, None);
            Assert.Equal(new[] { "Deleted" }, (await _database.GetTimelineHistoryAsync(None)).Select(h => h.EventType));
        }

        [Fact]
        public async Task SubscriptionsMoveForwardWithTheirTimestamp()
        {
            var subscription = await _database.CreateSubscriptionAsync("s1", "Report", "t9", "t9-publish", None);
            var timestamp = await _database.UpdateSubscriptionAsync("s1", new RandomSequence(3, 30), subscription.Timestamp, None);
            Assert.Equal(new RandomSequence(3, 30), (await _database.GetSubscriptionAsync("Report", "t9-publish", None)).SubscriptionPosition);
            await Assert.ThrowsAsync<DBConcurrencyException>(() => _database.UpdateSubscriptionAsync("s1", new RandomSequence(4, 40), subscription.Timestamp, None));

            await _database.DeleteSubscriptionAsync("s1", timestamp, None);
            Assert.Empty(await _database.GetSubscriptionsAsync(None));
        }

        [Fact]
        public async Task GarbageTablesAndCachedChangeLogsOfDeletedLogsAreRemoved()
        {
            using (var connection = await _fixture.Database.OpenConnectionAsync(None))
            {
                await connection.ExecuteScriptAsync(_provider.CreateChangeLogChangeTableSql("orphan"), None);
            }
            await _database.CollectGarbageAsync(TimeSpan.FromHours(1), None);
            Assert.Contains(_provider.GetChangeLogChangeTableName("orphan"), await GetTablesAsync());
            await _database.CollectGarbageAsync(TimeSpan.Zero, None);
            Assert.DoesNotContain(_provider.GetChangeLogChangeTableName("orphan"), await GetTablesAsync());

            _changeLogCache.UpdateChangeLog(new SqlChangeLog(new ChangeLog("gone", null, null, new RandomSequence(1, 1)), 2));
            var service = new ChangeLogCacheGarbageCollectorService(_appSettings.GetSnapshot(), _database, _changeLogCache);
            await service.CollectGarbageAsync();
            await service.StopAsync(None);
            Assert.Null(_changeLogCache.GetChangeLog("gone"));
        }
    }
}
