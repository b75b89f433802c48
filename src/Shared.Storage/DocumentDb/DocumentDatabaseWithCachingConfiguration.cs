/*
 * Bundles the delegates and settings one DocumentDatabaseWithCaching needs. These are converters
 * between stored documents and domain entities, converters between entity ids and string document
 * ids, accessors for an entity's id, timestamp and update time, a maximum cache age, and a
 * write-locking flag. Instances are immutable, so DisableWriteLocking builds a copy instead of
 * changing the current one. The static Create helper lets the type arguments be inferred and
 * always turns write locking on.
 */
using System;

namespace Shared.Storage.DocumentDb
{
    public class DocumentDatabaseWithCachingConfiguration<TEntity, TEntityId, TDocument>
    {
        public DocumentConfiguration<TDocument> DocumentConfiguration { get; }
        public Func<TDocument, TEntity> CreateEntity { get; }
        public Func<string, TEntityId> CreateEntityId { get; }
        public Func<TEntity, TDocument> CreateDocument { get; }
        /// <summary>
        /// The string this returns for an entity id is also the key under which
        /// DocumentDatabaseWithCaching locks writes, so two ids that map to the same string use the
        /// same lock key.
        /// </summary>
        public Func<TEntityId, string> CreateDocumentId { get; }
        public Func<TEntity, TEntityId> GetEntityId { get; }
        public Func<TEntity, RandomSequence> GetEntityTimestamp { get; }
        public Func<TEntity, DateTime> GetEntityUpdatedUtcTime { get; }
        public TimeSpan MaxCacheAge { get; }
        public bool WriteLockingEnabled { get; }

        /// <summary>
        /// No argument is checked for null here; each value is stored exactly as given.
        /// </summary>
        public DocumentDatabaseWithCachingConfiguration(
            DocumentConfiguration<TDocument> documentConfiguration,
            Func<TDocument, TEntity> createEntity,
            Func<string, TEntityId> createEntityId,
            Func<TEntity, TDocument> createDocument,
            Func<TEntityId, string> createDocumentId,
            Func<TEntity, TEntityId> getEntityId,
            Func<TEntity, RandomSequence> getEntityTimestamp,
            Func<TEntity, DateTime> getEntityUpdatedUtcTime,
            TimeSpan maxCacheAge,
            bool writeLockingEnabled)
        {
            DocumentConfiguration = documentConfiguration;
            CreateEntity = createEntity;
            CreateEntityId = createEntityId;
            CreateDocument = createDocument;
            CreateDocumentId = createDocumentId;
            GetEntityId = getEntityId;
            GetEntityTimestamp = getEntityTimestamp;
            GetEntityUpdatedUtcTime = getEntityUpdatedUtcTime;
            MaxCacheAge = maxCacheAge;
            WriteLockingEnabled = writeLockingEnabled;
        }

        /// <summary>
        /// Returns this unchanged when locking is already off. Otherwise it returns a new instance
        /// that carries over every delegate and MaxCacheAge and sets only the flag to false.
        /// </summary>
        public DocumentDatabaseWithCachingConfiguration<TEntity, TEntityId, TDocument> DisableWriteLocking()
        {
            if (!WriteLockingEnabled)
            {
                return this;
            }
            return new DocumentDatabaseWithCachingConfiguration<TEntity, TEntityId, TDocument>(
                DocumentConfiguration,
                CreateEntity,
                CreateEntityId,
                CreateDocument,
                CreateDocumentId,
                GetEntityId,
                GetEntityTimestamp,
                GetEntityUpdatedUtcTime,
                MaxCacheAge,
                false);
        }
    }

    public static class DocumentDatabaseWithCachingConfiguration
    {
        /// <summary>
        /// Always passes true for writeLockingEnabled, so a configuration without locking is
        /// obtained by calling DisableWriteLocking on the result.
        /// </summary>
        public static DocumentDatabaseWithCachingConfiguration<TEntity, TEntityId, TDocument> Create<TEntity, TEntityId, TDocument>
            (
            DocumentConfiguration<TDocument> documentConfiguration,
            Func<TDocument, TEntity> createEntity,
            Func<string, TEntityId> createEntityId,
            Func<TEntity, TDocument> createDocument,
            Func<TEntityId, string> createDocumentId,
            Func<TEntity, TEntityId> getEntityId,
            Func<TEntity, RandomSequence> getEntityTimestamp,
            Func<TEntity, DateTime> getEntityUpdatedUtcTime,
            TimeSpan maxCacheAge)
        {
            return new DocumentDatabaseWithCachingConfiguration<TEntity, TEntityId, TDocument>(
                documentConfiguration,
                createEntity,
                createEntityId,
                createDocument,
                createDocumentId,
                getEntityId,
                getEntityTimestamp,
                getEntityUpdatedUtcTime,
                maxCacheAge,
                true);
        }
    }
}
