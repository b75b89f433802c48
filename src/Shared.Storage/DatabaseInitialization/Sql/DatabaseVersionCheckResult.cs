/*
 * The three outcomes of a database version check.
 */
namespace Shared.Storage.DatabaseInitialization.Sql
{
    public enum DatabaseVersionCheckResult
    {
        UpgradeNotNeeded,
        UpgradeNeeded,
        IncompatibleVersion
    }
}
