/*
 * Exposes create, read, update, delete and batch operations for one entity type on top of a SQL
 * document store with caching. Reads hand the inner SqlDocumentDatabaseWithCaching a
 * connection-opening delegate and take no lock. Every write first takes an async lock keyed by the
 * string document id built from the entity id, then runs in its own transaction and commits only
 * after the inner call returns. When the configuration turns locking off, WriteLockAsync returns a
 * completed task whose result is null, which the using statements accept and skip on dispose.
 * EnableCacheAsync is forwarded to the inner database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Helpers;
using Shared.Storage.Databases.Sql;
using Shared.Storage.DocumentDb.Sql;

namespace Shared.Storage.DocumentDb
{
    public class DocumentDatabaseWithCaching<TEntity, TEntityId, TDocument> : ICacheThingsAsync
    {
        /// <summary>
        /// Keyed by the document id strings produced by the configuration's CreateDocumentId.
        /// </summary>
        private readonly AsyncLockWithKey _writeLock = new AsyncLockWithKey(true);
        private readonly SqlDocumentDatabaseWithCaching<TEntity, TEntityId, TDocument> _documentDatabase;
        private readonly ISqlDatabase _database;
        private readonly DocumentDatabaseWithCachingConfiguration<TEntity, TEntityId, TDocument> _configuration;

        /// <summary>
        /// Cached completed task with a null result, returned when write locking is disabled; a
        /// using statement does nothing when disposing a null resource.
        /// </summary>
        private readonly Task<IDisposable> _noLockTask = Task.FromResult<IDisposable>(null);

        public DocumentDatabaseWithCaching(
            SqlDocumentDatabase sqlDocumentDatabase,
            ISqlDatabaseProvider databaseProvider,
            SqlConnectionInfo connectionInfo,
            DocumentDatabaseWithCachingConfiguration<TEntity, TEntityId, TDocument> configuration)
        {
            _database = databaseProvider.GetDatabase(connectionInfo);
            _documentDatabase = new SqlDocumentDatabaseWithCaching<TEntity, TEntityId, TDocument>(sqlDocumentDatabase, configuration);
            _configuration = configuration;
        }

        public Task<TEntity> GetSingleAsync(TEntityId id, CancellationToken cancellationToken)
        {
            // Passes the method group rather than an open connection, leaving the opening of a
            // connection to the inner database.
            return _documentDatabase.GetSingleAsync(_database.OpenConnectionAsync, id, cancellationToken);
        }

        public Task<TEntity[]> GetAllAsync(CancellationToken cancellationToken)
        {
            // Forwards null as the id list; the inner GetAsync decides what null means.
            return GetAsync(null, cancellationToken);
        }

        public Task<TEntity[]> GetAsync(TEntityId[] ids, CancellationToken cancellationToken)
        {
            return _documentDatabase.GetAsync(_database.OpenConnectionAsync, ids, cancellationToken);
        }

        public async Task<TEntity> CreateAsync(TEntity entity, CancellationToken cancellationToken)
        {
            // The lock is taken before the transaction starts. Because nested using blocks dispose
            // the inner one first, the lock is released only after the transaction is disposed. If
            // CreateAsync throws, Commit is skipped and the transaction is disposed uncommitted.
            using (await WriteLockAsync(entity, cancellationToken).ConfigureAwait(false))
            using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                var createdEntity = await _documentDatabase.CreateAsync(transaction, entity, cancellationToken).ConfigureAwait(false);
                transaction.Commit();
                return createdEntity;
            }
        }

        public async Task<TEntity> UpdateAsync(TEntity entity, CancellationToken cancellationToken)
        {
            using (await WriteLockAsync(entity, cancellationToken).ConfigureAwait(false))
            using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                var updatedEntity = await _documentDatabase.UpdateAsync(transaction, entity, cancellationToken).ConfigureAwait(false);
                transaction.Commit();
                return updatedEntity;
            }
        }

        public async Task DeleteAsync(TEntity entity, CancellationToken cancellationToken)
        {
            using (await WriteLockAsync(entity, cancellationToken).ConfigureAwait(false))
            using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                await _documentDatabase.DeleteAsync(transaction, entity, cancellationToken).ConfigureAwait(false);
                transaction.Commit();
            }
        }

        /// <summary>
        /// Executes entities in batch and returns all created and updated entities.
        /// Entries are applied in order.
        /// </summary>
        public async Task<TEntity[]> ExecuteBatchAsync(DocumentDatabaseBatchCommand<TEntity>[] commands, CancellationToken cancellationToken)
        {
            // Every document in the batch is locked before the transaction starts and stays locked
            // until the transaction is disposed.
            using (await WriteLockAsync(commands.Select(c => c.Entity), cancellationToken).ConfigureAwait(false))
            {
                // Collects the results of creates and updates only, in command order; deletes add
                // nothing. For commands [Create A, Delete B, Update C] the result is [A', C'],
                // where A' and C' are what the inner database returned.
                var entitiesAfter = new List<TEntity>();
                using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
                {
                    foreach (var command in commands)
                    {
                        switch (command.Type)
                        {
                            case DocumentDatabaseBatchCommandType.Create:
                                entitiesAfter.Add(await _documentDatabase.CreateAsync(transaction, command.Entity, cancellationToken).ConfigureAwait(false));
                                break;
                            case DocumentDatabaseBatchCommandType.Update:
                                entitiesAfter.Add(await _documentDatabase.UpdateAsync(transaction, command.Entity, cancellationToken).ConfigureAwait(false));
                                break;
                            case DocumentDatabaseBatchCommandType.Delete:
                                await _documentDatabase.DeleteAsync(transaction, command.Entity, cancellationToken).ConfigureAwait(false);
                                break;
                            default:
                                // An exception here, or from any command, leaves Commit unreached,
                                // so Commit is never called for the batch.
                                throw new ArgumentOutOfRangeException("Type", $"Invalid entity type: {command.Type}");
                        }
                    }
                    // Commit runs once, after every command has succeeded, so the whole batch goes
                    // through a single transaction.
                    transaction.Commit();
                }
                return entitiesAfter.ToArray();
            }
        }

        public async Task<int?> GetCurrentSequenceValueAsync(CancellationToken cancellationToken)
        {
            // Opens its own connection for this read and disposes it once the value has been
            // returned.
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                return await _documentDatabase.GetCurrentSequenceValueAsync(connection, cancellationToken).ConfigureAwait(false);
            }
        }

        public Task EnableCacheAsync(bool enabled, CancellationToken cancellationToken)
        {
            return _documentDatabase.EnableCacheAsync(enabled, cancellationToken);
        }

        private Task<IDisposable> WriteLockAsync(TEntity entity, CancellationToken cancellationToken)
        {
            if (!_configuration.WriteLockingEnabled)
            {
                return _noLockTask;
            }
            // A single entity is locked under the document id string built from its entity id, the
            // same key the batch overload uses for that entity.
            return _writeLock.LockAsync(_configuration.CreateDocumentId(_configuration.GetEntityId(entity)), cancellationToken);
        }

        private async Task<IDisposable> WriteLockAsync(IEnumerable<TEntity> entities, CancellationToken cancellationToken)
        {
            if (!_configuration.WriteLockingEnabled)
            {
                return _noLockTask;
            }

            // Holds the handles acquired so far, so they can be released if a later acquisition
            // throws or is cancelled.
            var locks = new List<IDisposable>();
            try
            {
                // Each document once and in one order, so that batches on the same documents cannot deadlock.
                foreach (var documentId in entities.Select(e => _configuration.CreateDocumentId(_configuration.GetEntityId(e))).Distinct().OrderBy(id => id, StringComparer.Ordinal))
                {
                    locks.Add(await _writeLock.LockAsync(documentId, cancellationToken).ConfigureAwait(false));
                }
                // The returned handle releases the locks in reverse order of acquisition.
                return new Disposable(() => Enumerable.Reverse(locks).Each(l => l.Dispose()));
            }
            catch
            {
                // On failure, the locks already held are released before the exception is
                // rethrown, so a cancelled batch leaves none of its documents locked.
                Enumerable.Reverse(locks).Each(l => l.Dispose());
                throw;
            }
        }
    }
}
