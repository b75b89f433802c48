/*
 * Exercises SqlTimelineDatabase through the shared fixture database. It covers saving timelines
 * with their changes, reading changes by range or id, copying change logs into a new timeline,
 * deleting, history, subscriptions, locking and garbage collection. It also tests the host
 * services that collect garbage and refresh the timeline cache in the background. A
 * PostgreSqlTimelineDatabaseProvider on the same connection supplies change table names and the
 * SQL that lists the tables. Each test uses its own timeline keys, since every test writes to one
 * database.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Shared.Storage.Databases.Sql.Timelines;
using Shared.Storage.Host;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.Locking;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using Shared.Storage.Timelines.Diagnostics;
using Xunit;

namespace Shared.Storage.Tests
{
    public class TimelineDatabaseTests : IClassFixture<DatabaseFixture>
    {
        /// <summary>
        /// The garbage collector interval here is 3600, against the 1 the undo test sets to make
        /// collection run during the test.
        /// </summary>
        private const string Settings = "{\"timeline\":{\"database\":{\"changeLogContentSize\":2,\"garbageCollectorInterval\":3600}}}";
        private static readonly CancellationToken None = CancellationToken.None;
        private readonly DatabaseFixture _fixture;
        private readonly StorageServices _storage;
        private readonly PostgreSqlTimelineDatabaseProvider _provider;
        private readonly SqlTimelineDatabase _database;

        public TimelineDatabaseTests(DatabaseFixture fixture)
        {
            _fixture = fixture;
            _storage = fixture.CreateStorage(Settings);
            _provider = new PostgreSqlTimelineDatabaseProvider(fixture.ConnectionInfo);
            _database = _storage.TimelineDatabase;
        }

        /// <summary>
        /// Builds timeline key with publish key key-publish, an Applications schema nested over
        /// Generic/Group, logs key-public and key-private, and one color property. With
        /// lastChangeId, the public log's committed range runs from RandomSequence(1, 0) to it;
        /// without it, the range is null.
        /// </summary>
        private static Timeline NewTimeline(string key, RandomSequence lastChangeId)
        {
            return new Timeline(key, key + "-publish", "Activities", 7, "laptop", new ChangeLogSchema(new ChangeLogSchemaType("ManicTime/Applications", new Version(1, 0), new ChangeLogSchemaType("ManicTime/Generic/Group", new Version(1, 0), null))),
                null, TimelineUpdateProtocol.Changes, null,
                new ChangeLog(key + "-public", null, lastChangeId == null ? null : new RandomSequenceRange(new RandomSequence(1, 0), lastChangeId), null),
                new ChangeLog(key + "-private", null, null, null), null, null, null, new[] { new TimelineProperty("color", "red", DateTime.UtcNow, true) });
        }

        /// <summary>
        /// Each change id pairs the sequence with ten times it as random value, so sequence 3 gets
        /// RandomSequence(3, 30).
        /// </summary>
        private static Change NewChange(int sequence, string entityType, string name)
        {
            return Change.CreateNew(new RandomSequence(sequence, sequence * 10), entityType, sequence, new EntityValues(new Dictionary<string, object> { ["name"] = name }));
        }

        private static TimelineHistoryEntry History(string key, string eventType)
        {
            // History entries get id 0 and the current UTC time.
            return new TimelineHistoryEntry(0, key, key + "-publish", eventType, null, null, DateTime.UtcNow);
        }

        private async Task<string[]> GetTablesAsync()
        {
            using var connection = await _fixture.Database.OpenConnectionAsync(None);
            // Lists the change table names in the database, so tests can see when a log's table is
            // created or dropped.
            return connection.EnumerateValues(_provider.GetChangeLogTablesSql()).Select(r => (string)r[0]).ToArray();
        }

        [Fact]
        public async Task TimelinesAreSavedWithChangesReadCopiedAndDeleted()
        {
            var changes = new[] { NewChange(1, "Activity", "a"), NewChange(2, "Group", "g"), NewChange(3, "Activity", "b") };
            var created = NewTimeline("t1", changes.Last().ChangeId);
            // A null previous timeline creates a new one. Changes are keyed by change log key, so
            // t1-public gets three rows in one save.
            var saved = await _database.SaveTimelineAsync(null, created, new Dictionary<string, Change[]> { ["t1-public"] = changes }, null, null, History("t1", "Created"), None);
            Assert.Equal(changes.Last().ChangeId, (await _database.GetTimelineAsync("t1", true, None)).PublicChangeLog.CommitedRange.To);
            Assert.Equal("red", saved.Properties["color"].Value);

            var more = new[] { NewChange(4, "Activity", "c") };
            // To append, the log's committed range is extended to the new change, and the log
            // keeps the stored timestamp the save is checked against.
            var updated = saved.UpdateChangeLog(new ChangeLog("t1-public", null, new RandomSequenceRange(new RandomSequence(1, 0), more[0].ChangeId), saved.PublicChangeLog.Timestamp));
            updated = await _database.SaveTimelineAsync(saved, updated, new Dictionary<string, Change[]> { ["t1-public"] = more }, null, null, null, None);
            // Saving from the superseded snapshot throws DBConcurrencyException. Changes for a log
            // key the timeline doesn't own throw InvalidOperationException.
            await Assert.ThrowsAsync<DBConcurrencyException>(() => _database.SaveTimelineAsync(saved, saved, null, null, null, null, None));
            await Assert.ThrowsAsync<InvalidOperationException>(() => _database.SaveTimelineAsync(updated, updated, new Dictionary<string, Change[]> { ["other"] = more }, null, null, null, None));

            // A range read takes a log key, first and last sequence, and a row limit. Ids asked as
            // 4 then 2 come back in sequence order, g then c.
            Assert.Equal(new[] { "a", "g", "b", "c" }, (await _database.GetChangesAsync("t1-public", 1, 4, 10, None)).Select(c => c.NewValues.GetValueOrDefault<string>("name")));
            Assert.Equal(new[] { "g", "c" }, (await _database.GetChangesAsync("t1-public", new[] { 4, 2 }, None)).Select(c => c.NewValues.GetValueOrDefault<string>("name")));
            // Sequences 2 to 3 give random values 20 and 30. A limit of 1 on range 2 to 2 returns
            // just the Group change.
            Assert.Equal(new[] { 20, 30 }, (await _database.GetChangeIdsAsync("t1-public", 2, 3, 10, None)).Select(c => c.RandomValue));
            Assert.Equal("Group", (await _database.GetChangesAsync("t1-public", 2, 2, 1, None)).Single().EntityType);

            // The dictionary maps each new log key to the existing log it copies. The copy reads
            // the same four changes, and its committed range ends at change 4.
            var copy = await _database.CreateTimelineFromExistingChangeLogsAsync(NewTimeline("t2", more[0].ChangeId), History("t2", "Copied"),
                new Dictionary<string, string> { ["t2-public"] = "t1-public", ["t2-private"] = "t1-private" }, None);
            Assert.Equal(more[0].ChangeId, copy.PublicChangeLog.CommitedRange.To);
            Assert.Equal(new[] { "a", "g", "b", "c" }, (await _database.GetChangesAsync("t2-public", 1, 4, 10, None)).Select(c => c.NewValues.GetValueOrDefault<string>("name")));
            Assert.Equal(new[] { "t1", "t2" }, (await _database.GetTimelinesAsync(false, None)).Select(t => t.TimelineKey).Intersect(new[] { "t1", "t2" }).OrderBy(k => k));

            // Deleting needs the current timestamp. It removes the timeline, its public log row
            // and that log's change table, and history keeps Created, Copied and Deleted in order.
            await _database.DeleteTimelineAsync("t1", updated.Timestamp, History("t1", "Deleted"), None);
            Assert.Null(await _database.GetTimelineAsync("t1", true, None));
            Assert.Null(await _database.GetChangeLogAsync("t1-public", None));
            Assert.DoesNotContain(_provider.GetChangeLogChangeTableName("t1-public"), await GetTablesAsync());
            Assert.Equal(new[] { "Created", "Copied", "Deleted" }, (await _database.GetTimelineHistoryAsync(None)).Select(h => h.EventType));
            // After the call with 1, only the Deleted entry remains.
            await _database.DeleteOldTimelineHistoryEntriesAsync(1, None);
            Assert.Equal(new[] { "Deleted" }, (await _database.GetTimelineHistoryAsync(None)).Select(h => h.EventType));
        }

        [Fact]
        public async Task SubscriptionsMoveForwardWithTheirTimestamp()
        {
            var subscription = await _database.CreateSubscriptionAsync("s1", "Report", "t9", "t9-publish", None);
            // Each update needs the timestamp it replaces and returns a new one. Reusing the old
            // timestamp then throws DBConcurrencyException, and the delete uses the returned one.
            var timestamp = await _database.UpdateSubscriptionAsync("s1", new RandomSequence(3, 30), subscription.Timestamp, None);
            Assert.Equal(new RandomSequence(3, 30), (await _database.GetSubscriptionAsync("Report", "t9-publish", None)).SubscriptionPosition);
            await Assert.ThrowsAsync<DBConcurrencyException>(() => _database.UpdateSubscriptionAsync("s1", new RandomSequence(4, 40), subscription.Timestamp, None));

            await _database.DeleteSubscriptionAsync("s1", timestamp, None);
            Assert.DoesNotContain(await _database.GetSubscriptionsAsync(None), s => s.SubscriptionKey == "s1");
        }

        [Fact]
        public async Task GarbageTablesAndCachedChangeLogsOfDeletedLogsAreRemoved()
        {
            using (var connection = await _fixture.Database.OpenConnectionAsync(None))
            {
                // Creates a change table with no change log row, straight from the provider's SQL.
                await connection.ExecuteScriptAsync(_provider.CreateChangeLogChangeTableSql("orphan"), None);
            }
            // A one-hour age leaves the new orphan table in place; a zero age drops it.
            await _database.CollectGarbageAsync(TimeSpan.FromHours(1), None);
            Assert.Contains(_provider.GetChangeLogChangeTableName("orphan"), await GetTablesAsync());
            await _database.CollectGarbageAsync(TimeSpan.Zero, None);
            Assert.DoesNotContain(_provider.GetChangeLogChangeTableName("orphan"), await GetTablesAsync());

            // Puts a log into the cache that was never saved to the database. One run of the cache
            // collector removes it.
            _storage.ChangeLogCache.UpdateChangeLog(new SqlChangeLog(new ChangeLog("gone", null, null, new RandomSequence(1, 1)), 2));
            var service = _storage.StartupServices.OfType<ChangeLogCacheGarbageCollectorService>().Single();
            await service.CollectGarbageAsync();
            await service.StopAsync(None);
            Assert.Null(_storage.ChangeLogCache.GetChangeLog("gone"));
        }

        [Fact]
        public async Task TimelinesAreLockedForUpdateAndTheLockTimesOut()
        {
            // Saved without changes, since only locking is under test.
            await _database.SaveTimelineAsync(null, NewTimeline("t3", null), null, null, null, null, None);
            var locks = _storage.TimelineLockService;
            // While the lock is held, t3 can't be locked again. The multi-key request that times
            // out after 100 ms leaves none of its keys locked, not even t4, which was free.
            using (var timelineLock = await locks.LockAndGetTimelineForUpdateAsync("t3", TimeSpan.FromSeconds(1), None))
            {
                Assert.Equal("t3-publish", timelineLock.Timeline.PublishKey);
                Assert.True(locks.IsTimelineLocked("t3"));
                await Assert.ThrowsAsync<TimelineLockTimeoutException>(() => locks.LockAndGetTimelinesForUpdateAsync(new[] { "t4", "t3" }, TimeSpan.FromMilliseconds(100), None));
                Assert.False(locks.IsTimelineLocked("t4"));
            }
            // If any requested key has no timeline, TimelineNotFoundException is thrown and t3
            // ends unlocked.
            await Assert.ThrowsAsync<TimelineNotFoundException>(() => locks.LockAndGetTimelinesForUpdateAsync(new[] { "t3", "missing" }, TimeSpan.FromSeconds(1), None));
            Assert.False(locks.IsTimelineLocked("t3"));
        }

        [Fact]
        public async Task HostCollectsEmptyUndoChangeLogsOfTimelines()
        {
            var timeline = NewTimeline("t5", null);
            // Rebuilt with the full constructor to carry an empty undo log t5-undo, which
            // NewTimeline never sets.
            timeline = await _database.SaveTimelineAsync(null, new Timeline(timeline.TimelineKey, timeline.PublishKey, timeline.Name, timeline.OwnerId, timeline.EnvironmentId, timeline.Schema,
                null, timeline.UpdateProtocol, null, timeline.PublicChangeLog, timeline.PrivateChangeLog, new[] { new ChangeLog("t5-undo", null, null, null) }, null, null, null), null, null, null, null, None);
            Assert.NotNull(await _database.GetChangeLogAsync("t5-undo", None));

            // Starts a host whose collector interval is 1. The loop polls every 100 ms, for up to
            // 100 rounds, until the empty undo log is gone from the timeline; then its row and
            // change table must be gone too.
            var storage = _fixture.CreateStorage("{\"timeline\":{\"database\":{\"garbageCollectorInterval\":1}}}");
            await storage.StartAsync(None);
            for (var i = 0; i < 100 && (await _database.GetTimelineAsync("t5", true, None)).UndoChangeLogs.Any(); i++)
            {
                await Task.Delay(100);
            }
            await storage.StopAsync(None);
            Assert.Empty((await _database.GetTimelineAsync("t5", true, None)).UndoChangeLogs);
            Assert.Null(await _database.GetChangeLogAsync("t5-undo", None));
            Assert.DoesNotContain(_provider.GetChangeLogChangeTableName("t5-undo"), await GetTablesAsync());
        }

        [Fact]
        public async Task GarbageOfDeletedTimelinesIsCollectedOnceOldEnough()
        {
            // Sets up a log with no timeline and a subscription to the missing timeline gone. For
            // contrast, timeline t7 gets a subscription of its own.
            await _database.SaveChangeLogAsync(new ChangeLog("loose", null, null, null), null, None);
            await _database.CreateSubscriptionAsync("s-gone", "Report", "gone", "gone-publish", None);
            await _database.SaveTimelineAsync(null, NewTimeline("t7", null), null, null, null, null, None);
            await _database.CreateSubscriptionAsync("s-t7", "Report", "t7", "t7-publish", None);

            // With the second and third spans at one hour, the loose log and the subscription to
            // gone both survive. With every span at zero they are removed, along with the log's
            // table, while t7's log and subscription stay.
            await _storage.TimelineService.CollectGarbageAsync(TimeSpan.Zero, TimeSpan.FromHours(1), TimeSpan.FromHours(1), 10000, None);
            Assert.NotNull(await _database.GetChangeLogAsync("loose", None));
            Assert.Contains("s-gone", (await _database.GetSubscriptionsAsync(None)).Select(s => s.SubscriptionKey));

            await _storage.TimelineService.CollectGarbageAsync(TimeSpan.Zero, TimeSpan.Zero, TimeSpan.Zero, 10000, None);
            Assert.Null(await _database.GetChangeLogAsync("loose", None));
            Assert.DoesNotContain(_provider.GetChangeLogChangeTableName("loose"), await GetTablesAsync());
            Assert.NotNull(await _database.GetChangeLogAsync("t7-public", None));
            var subscriptionKeys = (await _database.GetSubscriptionsAsync(None)).Select(s => s.SubscriptionKey).ToArray();
            Assert.DoesNotContain("s-gone", subscriptionKeys);
            Assert.Contains("s-t7", subscriptionKeys);
        }

        [Fact]
        public async Task HostTimelineCachePublishesTimelinesSavedAndDeletedElsewhere()
        {
            var storage = _fixture.CreateStorage(Settings);
            await storage.StartAsync(None);
            // The task is taken before the save, so the cache's notification for t8 can't be
            // missed. FirstAsync completes on the first update for that key.
            var saved = storage.TimelineCache.FirstAsync(u => u.TimelineKey == "t8").ToTask();
            var timeline = await _database.SaveTimelineAsync(null, NewTimeline("t8", null), null, null, null, null, None);
            await saved.WaitAsync(TimeSpan.FromSeconds(10));
            // The other instance's cache holds the timestamp returned by the save made through
            // _database.
            Assert.Equal(timeline.Timestamp, storage.TimelineCache.Get("t8").Timestamp);

            var deleted = storage.TimelineCache.FirstAsync(u => u.TimelineKey == "t8").ToTask();
            await _database.DeleteTimelineAsync("t8", timeline.Timestamp, null, None);
            await deleted.WaitAsync(TimeSpan.FromSeconds(10));
            // The deletion made through _database also reaches this cache, which then no longer
            // lists t8.
            Assert.DoesNotContain(storage.TimelineCache.Timelines, t => t.TimelineKey == "t8");
            await storage.StopAsync(None);
        }

        [Fact]
        public void UpdateProtocolNamesAreParsedAndFormatted()
        {
            // Parsing is case-sensitive: lowercase activities throws. Null parses to a value that
            // formats back to null.
            Assert.Equal("Activities", TimelineUpdateProtocolParser.Parse("Activities").Format());
            Assert.Equal("Changes", TimelineUpdateProtocolParser.Parse("Changes").Format());
            Assert.Null(TimelineUpdateProtocolParser.Parse(null).Format());
            Assert.Throws<ArgumentOutOfRangeException>(() => TimelineUpdateProtocolParser.Parse("activities"));
        }
    }
}
