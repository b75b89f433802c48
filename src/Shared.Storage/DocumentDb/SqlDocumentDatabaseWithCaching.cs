/*
 * Puts an entity cache in front of SqlDocumentDatabase for one entity, id and document type
 * triple. Reads go through EntityCache, which receives callbacks that fetch timestamps and
 * documents from the database and turn documents into entities. Writes convert the entity to a
 * document, write it within the caller's transaction, and register an after-commit action that
 * updates the cache on success or invalidates the entry on failure. Update and delete first
 * compare the caller's timestamp with the cached one and throw DBConcurrencyException on a
 * mismatch. Each cache load gets a wrapped connection that records whether it must be closed
 * afterwards.
 */
using Shared.Storage.Databases;
using Shared.Storage.DocumentCaching;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.DocumentDb
{
    public class SqlDocumentDatabaseWithCaching<TEntity, TEntityId, TDocument> : ICacheThingsAsync
    {
        private readonly SqlDocumentDatabase _documentDatabase;
        private readonly DocumentDatabaseWithCachingConfiguration<TEntity, TEntityId, TDocument> _configuration;

        /// <summary>
        /// The cache reads ids and timestamps through the configuration, loads through
        /// GetTimestampsFromDb and GetDocumentsFromDb, and receives the configured maximum cache
        /// age.
        /// </summary>
        private readonly EntityCache<TEntity, TEntityId> _entityCache;
        /// <summary>
        /// This separate mapper is used only by DeleteAsync, to read the document id and timestamp
        /// for the delete query.
        /// </summary>
        private readonly DocumentDatabaseMapper _dbMapper;

        public SqlDocumentDatabaseWithCaching(
            SqlDocumentDatabase documentDatabase,
            DocumentDatabaseWithCachingConfiguration<TEntity, TEntityId, TDocument> configuration)
        {
            _documentDatabase = documentDatabase;
            _configuration = configuration;

            _entityCache = new EntityCache<TEntity, TEntityId>(
                entity => configuration.GetEntityId(entity),
                entity => configuration.GetEntityTimestamp(entity),
                GetTimestampsFromDb,
                GetDocumentsFromDb,
                configuration.MaxCacheAge
            );
            // Registering here lets the shared SqlDocumentDatabase resolve TDocument in the
            // GetAsync, GetTimestampsAsync and DeleteAsync calls below.
            _documentDatabase.Configure(configuration.DocumentConfiguration);
            _dbMapper = new DocumentDatabaseMapper();
            _dbMapper.Configure(configuration.DocumentConfiguration);
        }

        /// <summary>
        /// If queryable is already an open connection, it is reused and left open. Otherwise each
        /// cache load opens its own connection and closes it afterwards.
        /// </summary>
        public Task<TEntity> GetSingleAsync(IDatabaseQueryable queryable, TEntityId entityId, CancellationToken cancellationToken)
        {
            AssertConfigured();
            cancellationToken.ThrowIfCancellationRequested();

            return _entityCache.GetSingleAsync(
                ct => OpenEntityCacheConnection(queryable, ct),
                entityId,
                cancellationToken
            );
        }

        /// <summary>
        /// Connections produced by openConnectionAsync are always closed after the cache load
        /// finishes.
        /// </summary>
        public Task<TEntity> GetSingleAsync(
            Func<CancellationToken, Task<IDatabaseConnection>> openConnectionAsync,
            TEntityId entityId,
            CancellationToken cancellationToken)
        {
            AssertConfigured();
            cancellationToken.ThrowIfCancellationRequested();

            return _entityCache.GetSingleAsync(
                ct => OpenEntityCacheConnection(openConnectionAsync, ct),
                entityId,
                cancellationToken
            );
        }

        public Task<TEntity[]> GetAllAsync(IDatabaseQueryable queryable, CancellationToken cancellationToken)
        {
            // Null ids means every document: the loaders below then leave the query unrestricted.
            return GetAsync(queryable, null, cancellationToken);
        }

        public Task<TEntity[]> GetAllAsync(Func<CancellationToken, Task<IDatabaseConnection>> openConnectionAsync, CancellationToken cancellationToken)
        {
            return GetAsync(openConnectionAsync, null, cancellationToken);
        }

        public async Task<TEntity[]> GetAsync(IDatabaseQueryable queryable, TEntityId[] ids, CancellationToken cancellationToken)
        {
            AssertConfigured();
            cancellationToken.ThrowIfCancellationRequested();

            return await _entityCache.GetAsync(
                    ct => OpenEntityCacheConnection(queryable, ct),
                    ids,
                    cancellationToken
                ).ConfigureAwait(false);
        }

        public async Task<TEntity[]> GetAsync(Func<CancellationToken, Task<IDatabaseConnection>> openConnectionAsync, TEntityId[] ids, CancellationToken cancellationToken)
        {
            AssertConfigured();
            cancellationToken.ThrowIfCancellationRequested();

            return await _entityCache.GetAsync(
                    ct => OpenEntityCacheConnection(openConnectionAsync, ct),
                    ids,
                    cancellationToken
                ).ConfigureAwait(false);
        }

        /// <summary>
        /// The cache is not touched until the transaction outcome is known, so a rollback never
        /// leaves an uncommitted entity cached.
        /// </summary>
        public async Task<TEntity> CreateAsync(IDatabaseTransaction transaction, TEntity entity, CancellationToken cancellationToken)
        {
            AssertConfigured();

            var savedDocument = await _documentDatabase.CreateAsync(
                transaction,
                CreateDocument(entity),
                cancellationToken
            ).ConfigureAwait(false);
            // The entity is rebuilt from the saved document so the cache receives whatever the
            // database returned, such as a new timestamp.
            var savedEntity = CreateEntity(savedDocument);

            transaction.ExecuteAfterCommit(ex =>
            {
                // A null exception means the commit succeeded; any failure drops the entry so the
                // next read reloads it from the database.
                if (ex == null)
                {
                    _entityCache.Update(savedEntity);
                }
                else
                {
                    _entityCache.Invalidate(GetEntityId(savedEntity));
                }
            });
            return savedEntity;
        }

        public async Task<TEntity> UpdateAsync(IDatabaseTransaction transaction, TEntity entity, CancellationToken cancellationToken)
        {
            var entityId = GetEntityId(entity);
            var entityTimestamp = GetEntityTimestamp(entity);
            
            // The cached entity is loaded through the caller's transaction, so the check sees the
            // same database state the update will run against.
            var cachedEntity = await _entityCache.GetSingleAsync(
                    ct => OpenEntityCacheConnection(transaction, ct),
                    entityId,
                    cancellationToken
                ).ConfigureAwait(false);

            var cachedEntityTimestamp = GetEntityTimestamp(cachedEntity);
            // Example: the caller edited an entity read with timestamp A, but the cache now holds
            // B, so this throws before any write. A missing cached entity has a null timestamp and
            // fails unless the caller's timestamp is null too.
            if (!Equals(cachedEntityTimestamp, entityTimestamp))
            {
                throw new DBConcurrencyException(
                    $"Entity not updated. Entity timestamp should be '{entityTimestamp}', but was '{cachedEntityTimestamp}' in cache " +
                    $"({typeof(TEntity).Name},{entityId},{GetEntityUpdatedUtcTime(cachedEntity)})."
                );
            }

            TEntity savedEntity;
            try
            {
                var savedDocument = await _documentDatabase.UpdateAsync(
                    transaction,
                    CreateDocument(entity),
                    cancellationToken
                ).ConfigureAwait(false);
                savedEntity = CreateEntity(savedDocument);
            }
            catch (DBConcurrencyException)
            {
                // After a database-level conflict the entry is reread. If the cache still shows
                // the timestamp that passed the check above, it is stale and is invalidated; if it
                // has already changed, it is left alone. The exception is then rethrown either
                // way.
                var concurrentlyChangedCachedEntity = await _entityCache.GetSingleAsync(
                        ct => OpenEntityCacheConnection(transaction, ct),
                        entityId,
                        cancellationToken
                    ).ConfigureAwait(false);

                if (Equals(GetEntityTimestamp(concurrentlyChangedCachedEntity), cachedEntityTimestamp))
                {
                    _entityCache.Invalidate(entityId);
                }
                throw;
            }

            // The same commit rule as CreateAsync: store the saved entity on success, drop the
            // entry on failure.
            transaction.ExecuteAfterCommit(ex =>
            {
                if (ex == null)
                {
                    _entityCache.Update(savedEntity);
                }
                else
                {
                    _entityCache.Invalidate(entityId);
                }
            });
            return savedEntity;
        }

        public async Task DeleteAsync(IDatabaseTransaction transaction, TEntity entity, CancellationToken cancellationToken)
        {
            // Same pre-check as UpdateAsync: the caller's timestamp must match the cached entity's
            // before anything is deleted.
            var entityId = GetEntityId(entity);
            var entityTimestamp = GetEntityTimestamp(entity);
            var cachedEntity = await _entityCache.GetSingleAsync(
                    ct => OpenEntityCacheConnection(transaction, ct),
                    entityId,
                    cancellationToken
                ).ConfigureAwait(false);

            var cachedEntityTimestamp = GetEntityTimestamp(cachedEntity);
            if (!Equals(cachedEntityTimestamp, entityTimestamp))
            {
                throw new DBConcurrencyException(
                    $"Entity not deleted. Entity timestamp should be '{entityTimestamp}', but was '{cachedEntityTimestamp}' in cache " +
                    $"({typeof(TEntity).Name},{entityId},{GetEntityUpdatedUtcTime(cachedEntity)})."
                );
            }

            try
            {
                var entityDocument = CreateDocument(entity);
                // The delete is restricted to this document's id and timestamp, both read through
                // the local mapper.
                var query = DocumentQuery.All
                    .WithIds(new[] { _dbMapper.GetDocumentId(entityDocument, _configuration.DocumentConfiguration) })
                    .WithTimestamp(_dbMapper.GetDocumentTimestamp(entityDocument, _configuration.DocumentConfiguration));

                var deletedCount = await _documentDatabase.DeleteAsync<TDocument>(
                    transaction,
                    query,
                    cancellationToken
                ).ConfigureAwait(false);

                // Zero rows means nothing matched both the id and the timestamp. That is reported
                // as a conflict and goes through the same stale-cache handling as a thrown one.
                if (deletedCount == 0)
                {
                    throw new DBConcurrencyException(
                        "Entity not deleted " +
                        $"({typeof(TEntity).Name},{entityId},{cachedEntityTimestamp},{GetEntityUpdatedUtcTime(cachedEntity)})."
                    );
                }
            }
            catch (DBConcurrencyException)
            {
                var concurrentlyChangedCachedEntity = await _entityCache.GetSingleAsync(
                        ct => OpenEntityCacheConnection(transaction, ct),
                        entityId,
                        cancellationToken
                    ).ConfigureAwait(false);

                if (Equals(GetEntityTimestamp(concurrentlyChangedCachedEntity), cachedEntityTimestamp))
                {
                    _entityCache.Invalidate(entityId);
                }
                throw;
            }

            // On commit the cache removes the caller's entity; on failure the entry is invalidated
            // instead.
            transaction.ExecuteAfterCommit(ex =>
            {
                if (ex == null)
                {
                    _entityCache.Delete(entity);
                }
                else
                {
                    _entityCache.Invalidate(entityId);
                }
            });
        }

        /// <summary>
        /// Pass-through to SqlDocumentDatabase, which returns null when TDocument has no sequence.
        /// </summary>
        public Task<int?> GetCurrentSequenceValueAsync(IDatabaseQueryable queryable, CancellationToken cancellationToken)
        {
            return _documentDatabase.GetCurrentSequenceValueAsync<TDocument>(queryable, cancellationToken);
        }

        public Task EnableCacheAsync(bool enabled, CancellationToken cancellationToken)
        {
            return _entityCache.EnableCacheAsync(enabled, cancellationToken);
        }

        #region DocumentDatabase callers

        /// <summary>
        /// Entity ids are converted to document ids for the query, and the result is keyed back by
        /// entity id with each timestamp parsed as a RandomSequence.
        /// </summary>
        private async Task<Dictionary<TEntityId, RandomSequence>> GetTimestampsFromDb(IDatabaseConnection connection, TEntityId[] ids, CancellationToken cancellationToken)
        {
            var query = DocumentQuery.All;
            if (ids != null)
            {
                query = query.WithIds(ids.Select(_configuration.CreateDocumentId).ToArray());
            }

            var documentTimestamps = await _documentDatabase.GetTimestampsAsync<TDocument>(
                    connection,
                    query,
                    cancellationToken
                ).ConfigureAwait(false);

            return documentTimestamps.ToDictionary(dt => _configuration.CreateEntityId(dt.Id), dt => RandomSequence.Parse(dt.Timestamp));
        }

        private async Task<TEntity[]> GetDocumentsFromDb(IDatabaseConnection connection, TEntityId[] ids, CancellationToken cancellationToken)
        {
            var query = DocumentQuery.All;
            if (ids != null)
            {
                query = query.WithIds(ids.Select(_configuration.CreateDocumentId).ToArray());
            }

            var documents = await _documentDatabase.GetAsync<TDocument>(
                    connection,
                    query,
                    cancellationToken
                ).ConfigureAwait(false);

            // CreateEntity turns any null document into default(TEntity) instead of calling the
            // configuration.
            return documents.Select(CreateEntity).ToArray();
        }

        #endregion

        /// <summary>
        /// Only a null configuration is rejected; the content of the configuration is not checked.
        /// </summary>
        private void AssertConfigured()
        {
            if (_configuration == null)
            {
                throw new InvalidOperationException("Database not configured for <" + typeof(TEntity).Name + "," + typeof(TDocument).Name + ">");
            }
        }

        #region Helpers

        /// <summary>
        /// These helpers map a null input to a default result, so a missing cached entity yields a
        /// default id, a null timestamp and a null updated time instead of calling into the
        /// configuration.
        /// </summary>
        private TEntity CreateEntity(TDocument document)
        {
            return !Equals(document, null) ? _configuration.CreateEntity(document) : default(TEntity);
        }

        private TDocument CreateDocument(TEntity entity)
        {
            return !Equals(entity, null) ? _configuration.CreateDocument(entity) : default(TDocument);
        }

        private TEntityId GetEntityId(TEntity entity)
        {
            return !Equals(entity, null) ? _configuration.GetEntityId(entity) : default(TEntityId);
        }

        private RandomSequence GetEntityTimestamp(TEntity entity)
        {
            return !Equals(entity, null) ? _configuration.GetEntityTimestamp(entity) : null;
        }

        private DateTime? GetEntityUpdatedUtcTime(TEntity entity)
        {
            return !Equals(entity, null) ? _configuration.GetEntityUpdatedUtcTime(entity) : (DateTime?)null;
        }

        private async Task<EntityCacheDatabaseConnection> OpenEntityCacheConnection(
            IDatabaseQueryable queryable,
            CancellationToken cancellationToken)
        {
            // closeWhenComplete records ownership: only connections opened here are closed after
            // the cache load, never one the caller passed in.
            var connection = queryable as IDatabaseConnection;
            return connection != null
                ? new EntityCacheDatabaseConnection(connection, closeWhenComplete: false)
                : new EntityCacheDatabaseConnection(
                    await queryable.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false),
                    closeWhenComplete: true
                );
        }

        private async Task<EntityCacheDatabaseConnection> OpenEntityCacheConnection(
            Func<CancellationToken, Task<IDatabaseConnection>> openConnectionAsync,
            CancellationToken cancellationToken)
        {
            // The connection comes from the caller's factory and is opened fresh, so the wrapper
            // always closes it.
            return new EntityCacheDatabaseConnection(
                await openConnectionAsync(cancellationToken).ConfigureAwait(false),
                closeWhenComplete: true
            );
        }

        #endregion
    }
}
