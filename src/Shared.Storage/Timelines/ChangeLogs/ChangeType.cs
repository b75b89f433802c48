/*
 * Kinds of entity change; Change.CreateNew always uses Create.
 */
namespace Shared.Storage.Timelines.ChangeLogs
{
    public enum ChangeType
    {
        Create,
        Update,
        Delete
    }
}
