/*
 * Builds DocumentDatabaseWithCaching instances that share one SqlDocumentDatabase, database
 * provider and connection info. It remembers each instance, so a single EnableCacheAsync call
 * reaches all of them, and the returned task completes when every created database's
 * EnableCacheAsync task has completed.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Databases.Sql;
using Shared.Storage.DocumentDb.Sql;

namespace Shared.Storage.DocumentDb
{
    public class DocumentDatabaseWithCachingFactory : ICacheThingsAsync
    {
        private readonly SqlDocumentDatabase _sqlDocumentDatabase;
        private readonly ISqlDatabaseProvider _databaseProvider;
        private readonly SqlConnectionInfo _connectionInfo;
        /// <summary>
        /// Entries are only added, never removed, so every database created here stays referenced
        /// by the factory and keeps receiving cache toggles.
        /// </summary>
        private readonly ConcurrentBag<ICacheThingsAsync> _createdDatabases = new ConcurrentBag<ICacheThingsAsync>();

        public DocumentDatabaseWithCachingFactory(
            SqlDocumentDatabase sqlDocumentDatabase,
            ISqlDatabaseProvider databaseProvider,
            SqlConnectionInfo connectionInfo)
        {
            _sqlDocumentDatabase = sqlDocumentDatabase;
            _databaseProvider = databaseProvider;
            _connectionInfo = connectionInfo;
        }

        public DocumentDatabaseWithCaching<TEntity, TEntityId, TDocument> Create<TEntity, TEntityId, TDocument>(
           DocumentDatabaseWithCachingConfiguration<TEntity, TEntityId, TDocument> configuration)
        {
            var result = new DocumentDatabaseWithCaching<TEntity, TEntityId, TDocument>(
                _sqlDocumentDatabase,
                _databaseProvider,
                _connectionInfo,
                configuration);
            _createdDatabases.Add(result);
            return result;
        }

        public Task EnableCacheAsync(bool enabled, CancellationToken cancellationToken)
        {
            // Each call enumerates the bag as it is at that moment, so a database created
            // afterwards is not affected by an earlier toggle.
            return Task.WhenAll(_createdDatabases.Select(t => t.EnableCacheAsync(enabled, cancellationToken)));
        }
    }
}
