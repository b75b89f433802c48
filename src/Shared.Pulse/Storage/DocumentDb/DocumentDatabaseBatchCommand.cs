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
}
