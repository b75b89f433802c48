/*
 * Runs the caching document database against a database fixture shared by the class: timestamp
 * checks on create, update and delete, all-or-nothing batches, writes made around the cache, the
 * SQL variant with explicit transactions and connections, and the age cache's choice of document.
 * Each test uses its own note names so the shared data does not clash.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.DocumentCaching;
using Shared.Storage.DocumentDb;
using Xunit;

namespace Shared.Storage.Tests
{
    public class CachedDocumentDatabaseTests : IClassFixture<DatabaseFixture>
    {
        private static readonly CancellationToken None = CancellationToken.None;
        private readonly DatabaseFixture _fixture;
        /// <summary>
        /// Made anew for each test over the fixture's document database, provider and connection.
        /// </summary>
        private readonly DocumentDatabaseWithCaching<Note, int, NoteDocument> _notes;

        public CachedDocumentDatabaseTests(DatabaseFixture fixture)
        {
            _fixture = fixture;
            _notes = new DocumentDatabaseWithCachingFactory(fixture.DocumentDatabase, fixture.DatabaseProvider, fixture.ConnectionInfo)
                .Create(Note.CachingConfiguration(TimeSpan.FromHours(1)));
        }

        [Fact]
        public async Task EntitiesAreCreatedUpdatedAndDeletedWithTimestampChecks()
        {
            var created = await _notes.CreateAsync(new Note(0, "cached", "a", null, default), None);
            var updated = await _notes.UpdateAsync(created with { Text = "b" }, None);
            Assert.Equal(updated, await _notes.GetSingleAsync(created.NoteId, None));
            // Each save moves the timestamp's sequence by one: a note created at sequence 5 is at
            // 6 after one update.
            Assert.Equal(created.Timestamp.Sequence + 1, updated.Timestamp.Sequence);

            // created still holds the timestamp from before the update, so update and delete with
            // it both throw DBConcurrencyException.
            await Assert.ThrowsAsync<DBConcurrencyException>(() => _notes.UpdateAsync(created with { Text = "c" }, None));
            await Assert.ThrowsAsync<DBConcurrencyException>(() => _notes.DeleteAsync(created, None));

            await _notes.DeleteAsync(updated, None);
            Assert.Null(await _notes.GetSingleAsync(created.NoteId, None));
            // Deleting does not lower the note id sequence: it still reports at least the id just
            // handed out.
            Assert.True(await _notes.GetCurrentSequenceValueAsync(None) >= created.NoteId);
        }

        [Fact]
        public async Task BatchIsAppliedWholeOrNotAtAll()
        {
            var first = await _notes.CreateAsync(new Note(0, "batch1", "a", null, default), None);
            var second = await _notes.CreateAsync(new Note(0, "batch2", "b", null, default), None);
            var staleSecond = second;
            second = await _notes.UpdateAsync(second with { Text = "b2" }, None);

            // The update of first is valid alone, yet the delete with staleSecond's old timestamp
            // fails the batch, and the check below shows first unchanged.
            await Assert.ThrowsAsync<DBConcurrencyException>(() => _notes.ExecuteBatchAsync(new[]
            {
                new DocumentDatabaseBatchCommand<Note>(first with { Text = "a2" }, DocumentDatabaseBatchCommandType.Update),
                new DocumentDatabaseBatchCommand<Note>(staleSecond, DocumentDatabaseBatchCommandType.Delete)
            }, None));
            Assert.Equal(first, await _notes.GetSingleAsync(first.NoteId, None));

            // Mixes all three command types; the result holds the created and updated notes in
            // command order, and no entry for the delete.
            var saved = await _notes.ExecuteBatchAsync(new[]
            {
                new DocumentDatabaseBatchCommand<Note>(new Note(0, "batch3", "c", null, default), DocumentDatabaseBatchCommandType.Create),
                new DocumentDatabaseBatchCommand<Note>(first with { Text = "a2" }, DocumentDatabaseBatchCommandType.Update),
                new DocumentDatabaseBatchCommand<Note>(second, DocumentDatabaseBatchCommandType.Delete)
            }, None);
            Assert.Equal(new[] { "c", "a2" }, saved.Select(n => n.Text));
            // Only two of the three ids come back, so the deleted note is gone; texts are sorted
            // because return order is not asserted.
            Assert.Equal(new[] { "a2", "c" }, (await _notes.GetAsync(new[] { first.NoteId, second.NoteId, saved[0].NoteId }, None)).Select(n => n.Text).OrderBy(t => t));

            // A batch of creates only must finish within ten seconds, and returns the notes in
            // command order.
            var created = await _notes.ExecuteBatchAsync(new[]
            {
                new DocumentDatabaseBatchCommand<Note>(new Note(0, "batch4", "d", null, default), DocumentDatabaseBatchCommandType.Create),
                new DocumentDatabaseBatchCommand<Note>(new Note(0, "batch5", "e", null, default), DocumentDatabaseBatchCommandType.Create)
            }, None).WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal(new[] { "d", "e" }, created.Select(n => n.Text));
        }

        [Fact]
        public async Task ChangeBehindTheCacheIsSeenOnceAWriteFailsOrTheCacheIsOff()
        {
            var cached = await _notes.CreateAsync(new Note(0, "behind", "a", null, default), None);
            Assert.Equal(cached, await _notes.GetSingleAsync(cached.NoteId, None));
            // Changes the stored document through the plain document database, around _notes; the
            // note's name is its document key.
            using (var transaction = await _fixture.Database.StartTransactionAsync(None))
            {
                var document = (await _fixture.DocumentDatabase.GetAsync<NoteDocument>(transaction, DocumentQuery.All.WithKeys("behind"), None)).Single();
                document.Text = "changed";
                await _fixture.DocumentDatabase.UpdateAsync(transaction, document, None);
                transaction.Commit();
            }

            Assert.Equal("a", (await _notes.GetSingleAsync(cached.NoteId, None)).Text);
            // The cached timestamp no longer matches the store, so the update throws, and the read
            // after it returns the changed text.
            await Assert.ThrowsAsync<DBConcurrencyException>(() => _notes.UpdateAsync(cached with { Text = "b" }, None));
            Assert.Equal("changed", (await _notes.GetSingleAsync(cached.NoteId, None)).Text);

            // With caching off, a delete made around _notes shows at once as a null read.
            await _notes.EnableCacheAsync(false, None);
            using (var transaction = await _fixture.Database.StartTransactionAsync(None))
            {
                await _fixture.DocumentDatabase.DeleteAsync<NoteDocument>(transaction, DocumentQuery.All.WithKeys("behind"), None);
                transaction.Commit();
            }
            Assert.Null(await _notes.GetSingleAsync(cached.NoteId, None));
        }

        [Fact]
        public async Task SqlCachedDatabaseReadsInsideAndOutsideTransactions()
        {
            // The SQL variant takes a transaction or connection in each call; its caching gets
            // TimeSpan.Zero.
            var notes = new SqlDocumentDatabaseWithCachingFactory(_fixture.DocumentDatabase).Create(Note.CachingConfiguration(TimeSpan.Zero));
            Note created;
            using (var transaction = await _fixture.Database.StartTransactionAsync(None))
            {
                created = await notes.CreateAsync(transaction, new Note(0, "sql", "a", null, default), None);
                transaction.Commit();
            }
            using (var transaction = await _fixture.Database.StartTransactionAsync(None))
            {
                // This transaction is never committed, and the reads below still return created,
                // so the update to b is not seen.
                await notes.UpdateAsync(transaction, created with { Text = "b" }, None);
            }
            using var connection = await _fixture.Database.OpenConnectionAsync(None);
            Assert.Equal(created, await notes.GetSingleAsync(connection, created.NoteId, None));
            Assert.Contains(created, await notes.GetAllAsync(_fixture.Database.OpenConnectionAsync, None));
        }

        [Fact]
        public void AgeCacheTakesNewerDocumentsOrThoseOlderThanTheAgeGiven()
        {
            // Keys documents by name and orders them by the timestamp parsed from each one's
            // string.
            var cache = new TimestampedDocumentWithAgeCache<NoteDocument>(d => d.Name, d => RandomSequence.Parse(d.Timestamp));
            var second = new NoteDocument { Name = "n", Timestamp = "2,1" };
            Assert.Same(second, cache.Update(second, null));
            // With no age given, the older 1,1 document does not replace 2,1; Update returns the
            // document the cache keeps.
            Assert.Same(second, cache.Update(new NoteDocument { Name = "n", Timestamp = "1,1" }, null));
            var third = new NoteDocument { Name = "n", Timestamp = "3,1" };
            Assert.Same(third, cache.Update(third, TimeSpan.Zero));
            // With a one-hour age the delete leaves third cached and returns it; with no age the
            // next delete removes it.
            Assert.Same(third, cache.Delete("n", TimeSpan.FromHours(1)));
            Assert.Same(third, cache.Get("n"));
            Assert.Same(third, cache.Delete("n", null));
            Assert.Null(cache.Get("n"));

            // With caching off, Update still returns the document but keeps nothing, so GetAll is
            // empty.
            cache.EnableCache(false);
            Assert.Same(third, cache.Update(third, null));
            Assert.Empty(cache.GetAll());
        }
    }
}
