/*
 * Declares the operations a document store runs inside one transaction, each addressed by document
 * type. It covers querying full rows, metadata, timestamps or counts with a DocumentQuery;
 * creating and updating rows with a new timestamp; changing only a timestamp; deleting by query;
 * and reading a sequence's current value. CommitAsync or RollbackAsync ends the transaction, and
 * the interface is IDisposable.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.DocumentDb
{
    public interface IDocumentDatabaseProviderTransaction : IDisposable
    {
        Task<DocumentRow[]> QueryAsync(string documentType, DocumentQuery query, CancellationToken cancellationToken);
        Task<DocumentMetadata[]> QueryMetadataAsync(string documentType, DocumentQuery query, CancellationToken cancellationToken);
        Task<DocumentTimestamp[]> QueryTimestampsAsync(string documentType, DocumentQuery query, CancellationToken cancellationToken);
        Task<int> CountAsync(string documentType, DocumentQuery query, CancellationToken cancellationToken);
        Task<DocumentMetadata> CreateAsync(string documentType, DocumentRow row, string sequenceName, string newTimestamp, CancellationToken cancellationToken);
        Task<DocumentMetadata> UpdateAsync(string documentType, DocumentRow row, string newTimestamp, CancellationToken cancellationToken);
        Task<DocumentMetadata> UpdateTimestampAsync(string documentType, DocumentMetadata metadata, string newTimestamp, CancellationToken cancellationToken);
        Task<int> DeleteAsync(string documentType, DocumentQuery query, CancellationToken cancellationToken);
        Task<int?> GetCurrentSequenceValueAsync(string sequenceName, CancellationToken cancellationToken);
        Task CommitAsync(CancellationToken cancellationToken);
        Task RollbackAsync(CancellationToken cancellationToken);
    }
}
