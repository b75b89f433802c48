/*
 * Describes one create, update or delete step for a batch. The generic class pairs an entity with
 * its command type. The static class of the same name offers shorthand factories, so callers can
 * write DocumentDatabaseBatchCommand.Create(entity) and let the type argument be inferred.
 */
namespace Shared.Storage.DocumentDb
{
    public class DocumentDatabaseBatchCommand<TEntity>
    {
        public TEntity Entity { get; }
        public DocumentDatabaseBatchCommandType Type { get; }

        public DocumentDatabaseBatchCommand(TEntity entity, DocumentDatabaseBatchCommandType type)
        {
            Entity = entity;
            Type = type;
        }
    }

    public static class DocumentDatabaseBatchCommand
    {
        public static DocumentDatabaseBatchCommand<TEntity> Create<TEntity>(TEntity entity) => new DocumentDatabaseBatchCommand<TEntity>(entity, DocumentDatabaseBatchCommandType.Create);

        public static DocumentDatabaseBatchCommand<TEntity> Update<TEntity>(TEntity entity) => new DocumentDatabaseBatchCommand<TEntity>(entity, DocumentDatabaseBatchCommandType.Update);

        public static DocumentDatabaseBatchCommand<TEntity> Delete<TEntity>(TEntity entity) => new DocumentDatabaseBatchCommand<TEntity>(entity, DocumentDatabaseBatchCommandType.Delete);
    }
}
