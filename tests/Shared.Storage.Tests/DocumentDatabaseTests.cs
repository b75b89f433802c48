/*
 * Tests SqlDocumentDatabase on the fixture database using the NoteDocument configuration. Notes
 * are created and updated in transactions, then read back and counted by key, id, folder index,
 * owner and timestamp. Each write advances the timestamp, and an update carrying an outdated one
 * is refused. Other tests cover timestamp-only updates, documents whose id is computed and which
 * have no key, queries over 120 ids at once, and a document transaction that leaves nothing unless
 * committed.
 */
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.SystemInformation;
using Shared.Storage.DocumentDb;
using Shared.Storage.Timelines.Diagnostics;
using Xunit;

namespace Shared.Storage.Tests
{
    public class DocumentDatabaseTests : IClassFixture<DatabaseFixture>
    {
        private static readonly CancellationToken None = CancellationToken.None;
        private readonly DatabaseFixture _fixture;
        private readonly SqlDocumentDatabase _documents;

        public DocumentDatabaseTests(DatabaseFixture fixture)
        {
            _fixture = fixture;
            _documents = fixture.DocumentDatabase;
            // Registers how NoteDocument maps to id, key, index, owner, update time and timestamp;
            // every call below depends on it.
            _documents.Configure(NoteDocument.Configuration);
        }

        [Fact]
        public async Task DocumentsAreCreatedUpdatedQueriedAndDeleted()
        {
            NoteDocument created, updated;
            string createdTimestamp;
            using (var transaction = await _fixture.Database.StartTransactionAsync(None))
            {
                // The first timestamp is copied before the update, because the count with it below
                // must find nothing once the update has advanced the stored timestamp.
                created = await _documents.CreateAsync(transaction, new NoteDocument { Name = "first", Folder = "inbox", OwnerId = "7", Text = "draft" }, None);
                createdTimestamp = created.Timestamp;
                created.Text = "final";
                updated = await _documents.UpdateAsync(transaction, created, None);
                transaction.Commit();
            }
            Assert.True(created.NoteId > 0);
            // NoteDocument's timestamp rule applies Next on each write, and after the create and
            // one update the sequence is expected to be 2.
            Assert.Equal(2, RandomSequence.Parse(updated.Timestamp).Sequence);

            using (var connection = await _fixture.Database.OpenConnectionAsync(None))
            {
                // WithKeys matches on Name. The timestamp is not serialized into the body, so a
                // matching Timestamp shows it was filled from stored metadata.
                var byKey = (await _documents.GetAsync<NoteDocument>(connection, DocumentQuery.All.WithKeys("first"), None)).Single();
                Assert.Equal(("final", created.NoteId, "inbox", "7", updated.Timestamp, updated.UpdatedUtcTime),
                    (byKey.Text, byKey.NoteId, byKey.Folder, byKey.OwnerId, byKey.Timestamp, byKey.UpdatedUtcTime));
                // Filters combine: folder, owner and the current timestamp all match, giving 1,
                // while the same id with the pre-update timestamp gives 0.
                Assert.Equal(1, await _documents.CountAsync<NoteDocument>(connection, DocumentQuery.All.WithIndex("inbox").WithOwner("7").WithTimestamp(updated.Timestamp), None));
                Assert.Equal(0, await _documents.CountAsync<NoteDocument>(connection, DocumentQuery.All.WithIds(created.NoteId.ToString()).WithTimestamp(createdTimestamp), None));
                // Metadata reports Name as the key and the timestamp left by the update.
                var metadata = (await _documents.GetMetadataAsync<NoteDocument>(connection, DocumentQuery.All.WithIds(created.NoteId.ToString()), None)).Single();
                Assert.Equal(("first", updated.Timestamp), (metadata.Key, metadata.Timestamp));
                Assert.Equal(updated.Timestamp, (await _documents.GetTimestampsAsync<NoteDocument>(connection, DocumentQuery.All.WithKeys("first"), None)).Single().Timestamp);
                // Other tests in this class create notes on the same database, so the sequence may
                // be past this id but not below it.
                Assert.True(await _documents.GetCurrentSequenceValueAsync<NoteDocument>(connection, None) >= created.NoteId);
            }

            using (var transaction = await _fixture.Database.StartTransactionAsync(None))
            {
                // UpdateTimestampAsync produces a newer timestamp, so the delete must filter on
                // touched.Timestamp, and 1 deleted row shows that value was stored.
                var touched = await _documents.UpdateTimestampAsync(transaction, updated, None);
                Assert.Equal(1, await _documents.DeleteAsync<NoteDocument>(transaction, DocumentQuery.All.WithIds(created.NoteId.ToString()).WithTimestamp(touched.Timestamp), None));
                transaction.Commit();
            }
        }

        [Fact]
        public async Task UpdatedTimestampIsTheOneStored()
        {
            // The transaction is disposed without Commit, so this note does not outlast the test.
            using var transaction = await _fixture.Database.StartTransactionAsync(None);
            var created = await _documents.CreateAsync(transaction, new NoteDocument { Name = "touched" }, None);
            var touched = await _documents.UpdateTimestampAsync(transaction, created, None);
            var stored = (await _documents.GetAsync<NoteDocument>(transaction, DocumentQuery.All.WithKeys("touched"), None)).Single();
            Assert.Equal((touched.Timestamp, touched.UpdatedUtcTime), (stored.Timestamp, stored.UpdatedUtcTime));
        }

        [Fact]
        public async Task TimestampOfADocumentWithAComputedIdAndNoKeyIsUpdated()
        {
            // The instance is not kept; the test relies on its construction taking place before
            // the environment documents below are created.
            new TimelineEnvironmentDatabase(new DocumentDatabaseWithCachingFactory(_documents, _fixture.DatabaseProvider, _fixture.ConnectionInfo));
            using var transaction = await _fixture.Database.StartTransactionAsync(None);
            // A second document is created first, so the timestamp update must reach the right row
            // by its computed id, which the query shows is the EnvironmentId.
            await _documents.CreateAsync(transaction, new TimelineEnvironmentDocument { Environment = new SystemEnvironment { EnvironmentId = "other" } }, None);
            var created = await _documents.CreateAsync(transaction, new TimelineEnvironmentDocument { Environment = new SystemEnvironment { EnvironmentId = "touched" } }, None);
            var touched = await _documents.UpdateTimestampAsync(transaction, created, None);
            var stored = (await _documents.GetAsync<TimelineEnvironmentDocument>(transaction, DocumentQuery.All.WithIds("touched"), None)).Single();
            Assert.Equal((2, touched.Timestamp), (RandomSequence.Parse(stored.Timestamp).Sequence, stored.Timestamp));
        }

        [Fact]
        public async Task UpdateWithStaleTimestampIsRefused()
        {
            using var transaction = await _fixture.Database.StartTransactionAsync(None);
            var created = await _documents.CreateAsync(transaction, new NoteDocument { Name = "stale" }, None);
            // This update carries the current timestamp and succeeds, advancing it. The original
            // object still holds the old timestamp, so updating with it throws
            // DBConcurrencyException.
            await _documents.UpdateAsync(transaction, new NoteDocument { NoteId = created.NoteId, Name = "stale", Timestamp = created.Timestamp }, None);
            await Assert.ThrowsAsync<DBConcurrencyException>(() => _documents.UpdateAsync(transaction, created, None));
        }

        [Fact]
        public async Task QueriesPastTheBatchSizeSeeEveryDocument()
        {
            using var transaction = await _fixture.Database.StartTransactionAsync(None);
            // 120 ids go through Get, Count and Delete in single calls, and each call must account
            // for every one of them.
            var ids = new string[120];
            for (int i = 0; i < ids.Length; i++)
                ids[i] = (await _documents.CreateAsync(transaction, new NoteDocument { Name = "many" + i, Folder = "many" }, None)).NoteId.ToString();

            Assert.Equal(120, (await _documents.GetAsync<NoteDocument>(transaction, DocumentQuery.All.WithIds(ids), None)).Length);
            Assert.Equal(120, await _documents.CountAsync<NoteDocument>(transaction, DocumentQuery.All.WithIds(ids).WithIndex("many"), None));
            Assert.Equal(120, await _documents.DeleteAsync<NoteDocument>(transaction, DocumentQuery.All.WithIds(ids), None));
        }

        [Fact]
        public async Task DocumentTransactionLeavesNothingUntilCommitted()
        {
            using (var transaction = await _fixture.Database.StartTransactionAsync(None))
            {
                // The document transaction is never committed, so disposing the SQL transaction
                // leaves no "uncommitted" note.
                await _documents.CreateDocumentDatabaseTransaction(transaction).CreateAsync(new NoteDocument { Name = "uncommitted" }, None);
            }
            using (var transaction = await _fixture.Database.StartTransactionAsync(None))
            {
                var documentTransaction = _documents.CreateDocumentDatabaseTransaction(transaction);
                Assert.Empty(await documentTransaction.GetAsync<NoteDocument>(DocumentQuery.All.WithKeys("uncommitted"), None));
                await documentTransaction.CreateAsync(new NoteDocument { Name = "committed" }, None);
                // The final count over both keys is 1: only the committed note exists.
                await documentTransaction.CommitAsync(None);
            }
            using var connection = await _fixture.Database.OpenConnectionAsync(None);
            Assert.Equal(1, await _documents.CountAsync<NoteDocument>(connection, DocumentQuery.All.WithKeys("committed", "uncommitted"), None));
        }
    }
}
