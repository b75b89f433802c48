/*
 * Names the three kinds of write a document batch command can carry: create, update and delete.
 */
namespace Shared.Storage.DocumentDb
{
    public enum DocumentDatabaseBatchCommandType
    {
        Create,
        Update,
        Delete
    }
}
