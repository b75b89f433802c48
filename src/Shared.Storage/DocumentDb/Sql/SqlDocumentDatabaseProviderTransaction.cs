/*
 * Wraps one open database transaction so that document reads and writes all run inside it. Reads
 * go to the shared query helper, with this transaction as the queryable. Creates, updates,
 * timestamp changes and deletes build their parameters here and run SQL text taken from the
 * provider. Ids can come from a named sequence read through the same transaction, so the id and
 * the insert commit or roll back together. Callers finish with CommitAsync or RollbackAsync and
 * then Dispose, which disposes the wrapped transaction.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Shared.Storage.Databases;
using Shared.Storage.Sequences;

namespace Shared.Storage.DocumentDb.Sql
{
    public class SqlDocumentDatabaseProviderTransaction : IDocumentDatabaseProviderTransaction
    {
        /// <summary>
        /// This object owns the transaction: Dispose releases it, and every statement below runs on
        /// it.
        /// </summary>
        private readonly IDatabaseTransaction _transaction;
        private readonly ISqlSequence _sequence;
        private readonly SqlDocumentDatabaseQueryHelper _queryHelper;
        private readonly ISqlDocumentDatabaseProvider _documentDatabaseProvider;

        public SqlDocumentDatabaseProviderTransaction(IDatabaseTransaction transaction, ISqlSequence sequence, SqlDocumentDatabaseQueryHelper queryHelper, ISqlDocumentDatabaseProvider documentDatabaseProvider)
        {
            _transaction = transaction;
            _sequence = sequence;
            _queryHelper = queryHelper;
            _documentDatabaseProvider = documentDatabaseProvider;
        }

        public void Dispose()
        {
            _transaction.Dispose();
        }

        public Task<DocumentRow[]> QueryAsync(string documentType, DocumentQuery query, CancellationToken cancellationToken)
        {
            return _queryHelper.QueryAsync(_transaction, documentType, query, cancellationToken);
        }

        public Task<DocumentMetadata[]> QueryMetadataAsync(string documentType, DocumentQuery query, CancellationToken cancellationToken)
        {
            return _queryHelper.QueryMetadataAsync(_transaction, documentType, query, cancellationToken);
        }

        public Task<DocumentTimestamp[]> QueryTimestampsAsync(string documentType, DocumentQuery query, CancellationToken cancellationToken)
        {
            return _queryHelper.QueryTimestampsAsync(_transaction, documentType, query, cancellationToken);
        }

        public Task<int> CountAsync(string documentType, DocumentQuery query, CancellationToken cancellationToken)
        {
            return _queryHelper.CountAsync(_transaction, documentType, query, cancellationToken);
        }

        public async Task<DocumentMetadata> CreateAsync(string documentType, DocumentRow row, string sequenceName, string newTimestamp, CancellationToken cancellationToken)
        {
            // A key supplied by the caller is kept; otherwise a fresh GUID string becomes the key.
            string key = row.Metadata.Key ?? Guid.NewGuid().ToString();
            // With a sequence name, the id is the sequence's next value, taken on this
            // transaction. Without one, the row's own id is used, or "0" when it has none.
            string id = sequenceName == null ? (row.Metadata.Id ?? "0") : (await _sequence.GetNextValueAsync(_transaction, sequenceName, 1, true, cancellationToken).ConfigureAwait(false)).ToString();
            // The time is captured once, so the stored UpdatedUtcTime and the returned metadata
            // hold the same truncated value.
            DateTime updatedUtcTime = UtcNow();
            
            // The time is sent with Unspecified kind, while the returned metadata keeps the Utc
            // kind that UtcNow gives.
            await _transaction.ExecuteNonQueryAsync(_documentDatabaseProvider.CreateDocumentSql(),
                new[]
                {
                    DbQueryParameter.Create("Id", id),
                    DbQueryParameter.Create("Key", key),
                    DbQueryParameter.Create("IndexValue", row.Metadata.Index),
                    DbQueryParameter.Create("Owner", row.Metadata.Owner),
                    DbQueryParameter.Create("UpdatedUtcTime", DateTime.SpecifyKind(updatedUtcTime, DateTimeKind.Unspecified)),
                    DbQueryParameter.Create("Timestamp", newTimestamp),
                    DbQueryParameter.Create("Content", row.Content),
                    DbQueryParameter.Create("DocumentType", documentType)
                }, cancellationToken
            ).ConfigureAwait(false);

            // Returns what was written, including any generated key and id, so callers need not
            // re-read the row.
            return new DocumentMetadata(id, key, row.Metadata.Index, row.Metadata.Owner, updatedUtcTime, newTimestamp);
        }

        public async Task<DocumentMetadata> UpdateAsync(string documentType, DocumentRow row, string newTimestamp, CancellationToken cancellationToken)
        {
            // The provider returns a different statement depending on whether a key and an
            // expected timestamp are supplied, and the parameter list below must match that
            // choice.
            string sql = _documentDatabaseProvider.UpdateDocumentSql(row.Metadata.Key != null, row.Metadata.Timestamp != null);
            DateTime updatedUtcTime = UtcNow();
            
            // Null entries for an absent key or timestamp are filtered out, so only the parameters
            // that the chosen statement names are sent.
            DbQueryParameter[] parameters = new[]
            {
                row.Metadata.Key == null ? null : DbQueryParameter.Create("Key", row.Metadata.Key),
                DbQueryParameter.Create("IndexValue", row.Metadata.Index),
                DbQueryParameter.Create("Owner", row.Metadata.Owner),
                DbQueryParameter.Create("Content", row.Content),
                DbQueryParameter.Create("Id", row.Metadata.Id),
                DbQueryParameter.Create("DocumentType", documentType),
                DbQueryParameter.Create("UpdatedUtcTime", DateTime.SpecifyKind(updatedUtcTime, DateTimeKind.Unspecified)),
                row.Metadata.Timestamp == null ? null : DbQueryParameter.Create("Timestamp", row.Metadata.Timestamp),
                DbQueryParameter.Create("NewTimestamp", newTimestamp)
            }.Where(p => p != null).ToArray();
            
            // Zero affected rows means the provider's statement matched no row for these values.
            // This is raised as a concurrency error rather than returned.
            if (await _transaction.ExecuteNonQueryAsync(sql, parameters, cancellationToken).ConfigureAwait(false) == 0)
                throw new DBConcurrencyException("Document not found ('" + documentType + "', " + row.Metadata.Id + ")");

            // Key is echoed from the input, so it stays null if none was supplied.
            return new DocumentMetadata(row.Metadata.Id, row.Metadata.Key, row.Metadata.Index, row.Metadata.Owner, updatedUtcTime, newTimestamp);
        }

        /// <summary>
        /// Changes only the timestamp and update time of an existing document, checking the current
        /// timestamp when one is given. The other metadata fields are echoed from the argument, not
        /// read back.
        /// </summary>
        public async Task<DocumentMetadata> UpdateTimestampAsync(string documentType, DocumentMetadata metadata, string newTimestamp, CancellationToken cancellationToken)
        {

            string sql = _documentDatabaseProvider.UpdateTimestampSql(metadata.Timestamp != null);
            DateTime updatedUtcTime = UtcNow();
            
            DbQueryParameter[] parameters = new[]
            {
                DbQueryParameter.Create("Id", metadata.Id),
                DbQueryParameter.Create("DocumentType", documentType),
                DbQueryParameter.Create("UpdatedUtcTime", DateTime.SpecifyKind(updatedUtcTime, DateTimeKind.Unspecified)),
                metadata.Timestamp == null ? null : DbQueryParameter.Create("Timestamp", metadata.Timestamp),
                DbQueryParameter.Create("NewTimestamp", newTimestamp)
            }.Where(p => p != null).ToArray();

            // As in UpdateAsync, when no row matches, DBConcurrencyException is thrown.
            if (await _transaction.ExecuteNonQueryAsync(sql, parameters, cancellationToken) == 0)
                throw new DBConcurrencyException("Document not found ('" + documentType + "', " + metadata.Id + ")");

            return new DocumentMetadata(metadata.Id, metadata.Key, metadata.Index, metadata.Owner, updatedUtcTime, newTimestamp);
        }

        public async Task<int> DeleteAsync(string documentType, DocumentQuery query, CancellationToken cancellationToken)
        {
            // The query is split into batches, and each batch runs as its own delete on this
            // transaction. The result is the sum of affected rows: batches deleting 100 and 20
            // rows return 120.
            DocumentQuery[] batches = query.Batch();
            int rowsAffected = 0;
            foreach (DocumentQuery batch in batches)
            {
                string sql = _documentDatabaseProvider.DeleteDocumentSql(batch);
                DbQueryParameter[] parameters = _queryHelper.EnumerateParameters(documentType, batch).ToArray();
                rowsAffected += await _transaction.ExecuteNonQueryAsync(sql, parameters, cancellationToken).ConfigureAwait(false);
            }
            return rowsAffected;
        }

        public async Task<int?> GetCurrentSequenceValueAsync(string sequenceName, CancellationToken cancellationToken)
        {
            // Cancellation is checked before the null shortcut, so a cancelled token throws even
            // when no sequence is named.
            cancellationToken.ThrowIfCancellationRequested();
            // A null sequence name yields null without any database call.
            return sequenceName == null ? null : await _sequence.GetCurrentValueAsync(_transaction, sequenceName, cancellationToken).ConfigureAwait(false);
        }

        public Task CommitAsync(CancellationToken cancellationToken)
        {
            // Commit is synchronous and runs on the thread pool. The token only keeps the task
            // from starting and cannot stop a commit already in progress.
            return Task.Run(() => _transaction.Commit(), cancellationToken);
        }

        public Task RollbackAsync(CancellationToken cancellationToken)
        {
            // Same pattern as CommitAsync: a synchronous rollback on the thread pool.
            return Task.Run(() => _transaction.Rollback(), cancellationToken);
        }

        /// <summary>
        /// Returns the current UTC time truncated to hundredths of a second. Ticks below a
        /// millisecond are dropped, and milliseconds are rounded down to a multiple of ten, so
        /// 12:00:00.9876 becomes 12:00:00.980. The Kind stays Utc.
        /// </summary>
        private static DateTime UtcNow()
        {
            DateTime time = DateTime.UtcNow;
            // ReSharper disable once UselessBinaryOperation
            return new DateTime(time.Year, time.Month, time.Day, time.Hour, time.Minute, time.Second, time.Millisecond / 10 * 10, time.Kind);
        }
    }
}
