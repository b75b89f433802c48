/*
 * Supplies the current process name for database locking.
 */
namespace Shared.Storage.DatabaseInitialization.Locking
{
    public interface IDatabaseLockCurrentProcessNameProvider
    {
        string GetCurrentProcessName();
    }
}
