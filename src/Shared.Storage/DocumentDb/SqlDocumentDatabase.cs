/*
 * Gives typed access to a SQL-backed document store. Configure registers a per-type document
 * configuration in the mapper. Read methods look up the DocumentType for T and delegate to the
 * shared query helper. Write methods wrap the caller's transaction in a new
 * DocumentDatabaseTransaction. Every public operation runs inside a profiler task named after the
 * operation and the type, and each method reads the mapper's configuration for T, which Configure
 * supplies.
 */
using Shared.Storage.Databases;
using Shared.Storage.DocumentCaching;
using Shared.Storage.DocumentDb.Sql;
using Shared.Storage.Sequences;
using Oblatix.ManicTime.Shared.Profiling;
using System;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.DocumentDb
{
    public class SqlDocumentDatabase
    {
        private readonly ISqlDocumentDatabaseProvider _documentDatabaseProvider;
        private readonly ISqlSequence _sequence;

        private readonly DocumentDatabaseMapper _mapper;
        /// <summary>
        /// The helper is built from the same provider and is also passed to every transaction
        /// wrapper, so reads and writes share one query implementation.
        /// </summary>
        private readonly SqlDocumentDatabaseQueryHelper _queryHelper;

        public SqlDocumentDatabase(ISqlDocumentDatabaseProvider documentDatabaseProvider, ISqlSequence sequence)
        {
            _queryHelper = new SqlDocumentDatabaseQueryHelper(documentDatabaseProvider);

            _documentDatabaseProvider = documentDatabaseProvider;
            _sequence = sequence;

            _mapper = new DocumentDatabaseMapper();
        }

        /// <summary>
        /// Registers how type T maps to rows; the configuration's DocumentType and
        /// ActualSequenceName are what the other methods read back.
        /// </summary>
        public void Configure<T>(DocumentConfiguration<T> documentConfiguration)
        {
            _mapper.Configure(documentConfiguration);
        }

        /// <summary>
        /// Rows come back from the helper already filtered by query and are converted one by one
        /// with RowToDocument, keeping the helper's order.
        /// </summary>
        public async Task<T[]> GetAsync<T>(IDatabaseQueryable queryable, DocumentQuery query, CancellationToken cancellationToken)
        {
            using (Profiler.Task("SqlDocumentDatabase.Get<" + typeof(T).Name + ">"))
            {
                return (await _queryHelper.QueryAsync(
                        queryable,
                        _mapper.GetConfiguration<T>().DocumentType,
                        query,
                        cancellationToken
                    ).ConfigureAwait(false))
                    .Select(r => _mapper.RowToDocument<T>(r))
                    .ToArray();
            }
        }

        /// <summary>
        /// Unlike GetAsync, this does no row mapping: the metadata array comes straight from the
        /// helper.
        /// </summary>
        public async Task<DocumentMetadata[]> GetMetadataAsync<T>(IDatabaseQueryable queryable, DocumentQuery query, CancellationToken cancellationToken)
        {
            using (Profiler.Task("SqlDocumentDatabase.GetMetadata<" + typeof(T).Name + ">"))
            {
                return await _queryHelper.QueryMetadataAsync(
                        queryable,
                        _mapper.GetConfiguration<T>().DocumentType,
                        query,
                        cancellationToken
                    ).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Returns the helper's id/timestamp pairs unmapped; SqlDocumentDatabaseWithCaching parses
        /// these timestamps to decide what its cache must reload.
        /// </summary>
        public async Task<DocumentTimestamp[]> GetTimestampsAsync<T>(IDatabaseQueryable queryable, DocumentQuery query, CancellationToken cancellationToken)
        {
            using (Profiler.Task("SqlDocumentDatabase.GetTimestamps<" + typeof(T).Name + ">"))
            {
                return await _queryHelper.QueryTimestampsAsync(
                        queryable,
                        _mapper.GetConfiguration<T>().DocumentType,
                        query,
                        cancellationToken
                    ).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Counts the rows matching query for T's document type without loading them.
        /// </summary>
        public async Task<int> CountAsync<T>(IDatabaseQueryable queryable, DocumentQuery query, CancellationToken cancellationToken)
        {
            using (Profiler.Task("SqlDocumentDatabase.Count<" + typeof(T).Name + ">"))
            {
                return await _queryHelper.CountAsync(
                        queryable,
                        _mapper.GetConfiguration<T>().DocumentType,
                        query,
                        cancellationToken
                    ).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Each write builds a fresh transaction wrapper around the caller's transaction. The
        /// profiler scope is disposed only after the awaited write finishes.
        /// </summary>
        public async Task<T> CreateAsync<T>(IDatabaseTransaction transaction, T document, CancellationToken cancellationToken)
        {
            using (Profiler.Task("SqlDocumentDatabase.Create<" + typeof(T).Name + ">"))
            {
                return await CreateDocumentDatabaseTransaction(transaction)
                    .CreateAsync(document, cancellationToken)
                    .ConfigureAwait(false);
            }
        }

        public async Task<T> UpdateAsync<T>(IDatabaseTransaction transaction, T document, CancellationToken cancellationToken)
        {
            using (Profiler.Task("SqlDocumentDatabase.Update<" + typeof(T).Name + ">"))
            {
                return await CreateDocumentDatabaseTransaction(transaction)
                    .UpdateAsync(document, cancellationToken)
                    .ConfigureAwait(false);
            }
        }

        public async Task<T> UpdateTimestampAsync<T>(IDatabaseTransaction transaction, T document, CancellationToken cancellationToken)
        {
            using (Profiler.Task("SqlDocumentDatabase.UpdateTimestamp<" + typeof(T).Name + ">"))
            {
                return await CreateDocumentDatabaseTransaction(transaction)
                    .UpdateTimestampAsync(document, cancellationToken)
                    .ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Returns the number of rows removed; SqlDocumentDatabaseWithCaching treats zero as a
        /// concurrency conflict.
        /// </summary>
        public async Task<int> DeleteAsync<T>(IDatabaseTransaction transaction, DocumentQuery query, CancellationToken cancellationToken)
        {
            using (Profiler.Task("SqlDocumentDatabase.Delete<" + typeof(T).Name + ">"))
            {
                return await CreateDocumentDatabaseTransaction(transaction)
                    .DeleteAsync<T>(query, cancellationToken)
                    .ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Combines the caller's transaction, the sequence, the query helper and the provider into
        /// a provider transaction, then pairs it with this instance's mapper; a new object is built
        /// on every call.
        /// </summary>
        public DocumentDatabaseTransaction CreateDocumentDatabaseTransaction(IDatabaseTransaction transaction)
        {
            return new DocumentDatabaseTransaction(
                new SqlDocumentDatabaseProviderTransaction(
                    transaction,
                    _sequence,
                    _queryHelper,
                    _documentDatabaseProvider
                ),
                _mapper
            );
        }

        public async Task<int?> GetCurrentSequenceValueAsync<T>(IDatabaseQueryable queryable, CancellationToken cancellationToken)
        {
            using (Profiler.Task("SqlDocumentDatabase.GetCurrentSequenceValue<" + typeof(T).Name + ">"))
            {
                // Cancellation is checked before anything else, because the null-sequence path
                // below never awaits anything that would observe the token.
                cancellationToken.ThrowIfCancellationRequested();

                var sequenceName = _mapper.GetConfiguration<T>().ActualSequenceName;
                // Types whose configuration has no actual sequence name return null without
                // touching the database.
                return sequenceName != null
                    ? await _sequence.GetCurrentValueAsync(queryable, sequenceName, cancellationToken).ConfigureAwait(false)
                    : null;
            }
        }
    }
}
