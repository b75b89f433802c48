/*
 * Wraps a provider-level transaction so callers work with typed documents. Each method looks up
 * the type's DocumentConfiguration through the mapper, turns documents into DocumentRow or
 * DocumentMetadata values, and calls the provider under the configured document type. Returned
 * metadata is then mapped back onto the document. Writes compute a new timestamp from the
 * configured CreateNewTimestamp delegate before the provider call, and updates of types with no Id
 * property or getter first read stored metadata by key to learn the row id. Callers finish with
 * CommitAsync or RollbackAsync and then Dispose, which only disposes the provider transaction and
 * commits nothing itself.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Shared.Storage.DocumentDb.Sql;
using Shared.Storage.Databases;

namespace Shared.Storage.DocumentDb
{
    public class DocumentDatabaseTransaction : IDisposable, IDocumentUpdatable, IDocumentQueryable
    {
        private readonly DocumentDatabaseMapper _mapper;
        private readonly IDocumentDatabaseProviderTransaction _transaction;

        public DocumentDatabaseTransaction(IDocumentDatabaseProviderTransaction transaction, DocumentDatabaseMapper mapper)
        {
            _mapper = mapper;
            _transaction = transaction;
        }

        public void Dispose()
        {
            _transaction.Dispose();
        }

        /// <summary>
        /// Each returned row is converted back to a document by the mapper, and Select keeps the
        /// provider's row order in the resulting array.
        /// </summary>
        public async Task<T[]> GetAsync<T>(DocumentQuery query, CancellationToken cancellationToken)
        {
            var configuration = _mapper.GetConfiguration<T>();
            var rows = await _transaction.QueryAsync(configuration.DocumentType, query, cancellationToken).ConfigureAwait(false);

            return rows
                .Select(r => _mapper.RowToDocument<T>(r))
                .ToArray();
        }

        /// <summary>
        /// Unlike GetAsync, metadata, timestamps and counts are returned straight from the provider
        /// without going through the mapper.
        /// </summary>
        public Task<DocumentMetadata[]> GetMetadataAsync<T>(DocumentQuery query, CancellationToken cancellationToken)
        {
            var configuration = _mapper.GetConfiguration<T>();
            return _transaction.QueryMetadataAsync(configuration.DocumentType, query, cancellationToken);
        }

        public Task<DocumentTimestamp[]> GetTimestampsAsync<T>(DocumentQuery query, CancellationToken cancellationToken)
        {
            var configuration = _mapper.GetConfiguration<T>();
            return _transaction.QueryTimestampsAsync(configuration.DocumentType, query, cancellationToken);
        }

        public Task<int> CountAsync<T>(DocumentQuery query, CancellationToken cancellationToken)
        {
            var configuration = _mapper.GetConfiguration<T>();
            return _transaction.CountAsync(configuration.DocumentType, query, cancellationToken);
        }

        /// <summary>
        /// A new document has no existing timestamp, so the factory is called with null. The
        /// configured sequence name travels with the row to the provider, and the metadata the
        /// provider returns is copied onto the document that is returned.
        /// </summary>
        public async Task<T> CreateAsync<T>(T document, CancellationToken cancellationToken)
        {
            var configuration = _mapper.GetConfiguration<T>();
            var row = _mapper.DocumentToRow(document);
            var newTimestamp = GetNewTimestamp(configuration);
            var metadata =
                await
                    _transaction.CreateAsync(configuration.DocumentType, row, configuration.ActualSequenceName, newTimestamp, cancellationToken)
                        .ConfigureAwait(false);
            return _mapper.UpdateDocumentWithMetadata(document, metadata);
        }

        public async Task<T> UpdateAsync<T>(T document, CancellationToken cancellationToken)
        {
            var configuration = _mapper.GetConfiguration<T>();
            // The new timestamp is derived from the document's current timestamp, which is read
            // before the document is mapped to a row.
            var newTimestamp = GetNewTimestamp(configuration, document);
            var row = _mapper.DocumentToRow(document);

            // Check if id is one property
            if (configuration.Id == null && configuration.GetId == null)
            {
                // No Id property so lets use key
                // Throws if nothing is updated
                var query = configuration.IsSingleInstanceDocument ? DocumentQuery.All : DocumentQuery.All.WithKeys(row.Metadata.Key);
                // SingleOrDefault gives null when no stored row matches, which becomes the
                // DBConcurrencyException below, and it throws InvalidOperationException when more
                // than one row matches the key.
                var storedMetadata = (await GetMetadataAsync<T>(query, cancellationToken).ConfigureAwait(false)).SingleOrDefault();
                if (storedMetadata == null)
                {
                    throw new DBConcurrencyException($"Document not found ('{configuration.DocumentType}', {row.Metadata.Id})");
                }
                // The row keeps its content and other metadata but takes the stored id, so the
                // provider update targets the existing row.
                row = new DocumentRow(row.Content, row.Metadata.WithId(storedMetadata.Id));
            }

            var metaData = await _transaction.UpdateAsync(configuration.DocumentType, row, newTimestamp, cancellationToken).ConfigureAwait(false);
            return _mapper.UpdateDocumentWithMetadata(document, metaData);
        }

        /// <summary>
        /// Changes only the timestamp. It builds metadata from the document without mapping its
        /// content, then follows the same key lookup as UpdateAsync when the type has no id
        /// property or getter.
        /// </summary>
        public async Task<T> UpdateTimestampAsync<T>(T document, CancellationToken cancellationToken)
        {
            var configuration = _mapper.GetConfiguration<T>();
            var newTimestamp = GetNewTimestamp(configuration, document);
            // Null means either that no CreateNewTimestamp is configured or that the configured
            // delegate returned null.
            if (newTimestamp == null)
            {
                throw new InvalidOperationException("Cannot update timestamp because timestamp is not configured.");
            }
            var metadata = _mapper.CreateMetaData(document);

            // Check if id is one property
            if (configuration.Id == null && configuration.GetId == null)
            {
                // No Id property so lets use key
                // Throws if nothing is updated
                var query = configuration.IsSingleInstanceDocument ? DocumentQuery.All : DocumentQuery.All.WithKeys(metadata.Key);
                var storedMetadata = (await GetMetadataAsync<T>(query, cancellationToken).ConfigureAwait(false)).SingleOrDefault();
                if (storedMetadata == null)
                {
                    throw new DBConcurrencyException($"Document not found ('{configuration.DocumentType}', {metadata.Id})");
                }
                metadata = metadata.WithId(storedMetadata.Id);
            }

            metadata = await _transaction.UpdateTimestampAsync(configuration.DocumentType, metadata, newTimestamp, cancellationToken)
                .ConfigureAwait(false);
            return _mapper.UpdateDocumentWithMetadata(document, metadata);
        }

        public Task<int> DeleteAsync<T>(DocumentQuery query, CancellationToken cancellationToken)
        {
            var configuration = _mapper.GetConfiguration<T>();
            return _transaction.DeleteAsync(configuration.DocumentType, query, cancellationToken);
        }

        public Task<int?> GetCurrentSequenceValueAsync<T>(CancellationToken cancellationToken)
        {
            var configuration = _mapper.GetConfiguration<T>();
            return _transaction.GetCurrentSequenceValueAsync(configuration.ActualSequenceName, cancellationToken);
        }

        public Task CommitAsync(CancellationToken cancellationToken)
        {
            return _transaction.CommitAsync(cancellationToken);
        }

        public Task RollbackAsync(CancellationToken cancellationToken)
        {
            return _transaction.RollbackAsync(cancellationToken);
        }

        /// <summary>
        /// Used for creates, where no previous timestamp exists; returns null when the type has no
        /// timestamp factory.
        /// </summary>
        private string GetNewTimestamp<T>(DocumentConfiguration<T> configuration)
        {
            return configuration.CreateNewTimestamp == null ? null : configuration.CreateNewTimestamp(null);
        }

        private string GetNewTimestamp<T>(DocumentConfiguration<T> configuration, T document)
        {
            return configuration.CreateNewTimestamp == null ? null : configuration.CreateNewTimestamp(GetExistingTimestamp(configuration, document));
        }

        /// <summary>
        /// A configured Timestamp property wins over the GetTimestamp delegate. With neither
        /// configured, or with a null document, the existing timestamp is null.
        /// </summary>
        private string GetExistingTimestamp<T>(DocumentConfiguration<T> configuration, T document)
        {
            if (document == null)
            {
                return null;
            }
            if (configuration.Timestamp != null)
            {
                return configuration.Timestamp.GetValue(document).ToString();
            }
            return configuration.GetTimestamp == null ? null : configuration.GetTimestamp(document);
        }
    }
}
