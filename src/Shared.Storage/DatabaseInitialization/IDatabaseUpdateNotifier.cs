/*
 * Callbacks that report when a database upgrade starts and when initialization finishes.
 */
namespace Shared.Storage.DatabaseInitialization
{
    public interface IDatabaseUpdateNotifier
    {
        void UpgradeStarted();
        void DatabaseInitializationCompleted();
    }
}
