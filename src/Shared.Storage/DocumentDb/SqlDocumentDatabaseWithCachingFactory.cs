/*
 * Creates caching databases over one shared SqlDocumentDatabase and keeps every one it creates.
 * That lets EnableCacheAsync switch caching on or off for all of them at once.
 */
using System.Collections.Concurrent;
using Shared.Storage.DocumentCaching;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.DocumentDb
{
    public class SqlDocumentDatabaseWithCachingFactory : ICacheThingsAsync
    {
        private readonly SqlDocumentDatabase _sqlDocumentDatabase;
        /// <summary>
        /// A ConcurrentBag lets Create run on several threads at once. Entries are only ever added,
        /// never removed.
        /// </summary>
        private readonly ConcurrentBag<ICacheThingsAsync> _createdDatabases = new ConcurrentBag<ICacheThingsAsync>();

        public SqlDocumentDatabaseWithCachingFactory(SqlDocumentDatabase sqlDocumentDatabase)
        {
            _sqlDocumentDatabase = sqlDocumentDatabase;
        }

        public SqlDocumentDatabaseWithCaching<TEntity, TEntityId, TDocument> Create<TEntity, TEntityId, TDocument>(
            DocumentDatabaseWithCachingConfiguration<TEntity, TEntityId, TDocument> configuration)
        {
            var database = new SqlDocumentDatabaseWithCaching<TEntity, TEntityId, TDocument>(_sqlDocumentDatabase, configuration);
            _createdDatabases.Add(database);
            return database;
        }

        public Task EnableCacheAsync(bool enabled, CancellationToken cancellationToken)
        {
            // Toggles every created database at the same time and completes once all of them have
            // finished; an empty bag completes immediately.
            return Task.WhenAll(_createdDatabases.Select(t => t.EnableCacheAsync(enabled, cancellationToken)));
        }
    }
}
