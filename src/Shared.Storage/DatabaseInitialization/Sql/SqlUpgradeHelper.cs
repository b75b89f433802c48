/*
 * Decides whether a SQL database needs upgrading and which updaters to run. It compares the newest
 * recorded version and the last-use row against an updater list whose last entry is taken as the
 * newest.
 */
using System;
using System.Linq;
using Shared.Storage.DatabaseVersioning;



namespace Shared.Storage.DatabaseInitialization.Sql
{
  public static class SqlUpgradeHelper
  {
    public static DatabaseVersionCheckResult CheckDatabaseVersion(DatabaseVersionRow latestVersionRow, DatabaseLastUseRow lastUseRow, ISqlDatabaseVersionUpdater[] updaters)
    {
      if (latestVersionRow == null)
      {
        // No version row at all means the database must be upgraded.
        return DatabaseVersionCheckResult.UpgradeNeeded;
      }

      // A major version above the newest updater's major version cannot be handled.
      if (latestVersionRow.Version.Major > updaters.Last().Version.Major)
      {
        return DatabaseVersionCheckResult.IncompatibleVersion;
      }

      var lastUseVersion = lastUseRow == null ? null : Version.Parse(lastUseRow.Details.DatabaseVersion);

      // The upgrade is skipped only when the version has reached the newest updater and no updater
      // newer than the last-use version carries a patch. For example, at version 3.2 with last use
      // 3.1 and a patched 3.2 updater, an upgrade is still needed.
      if (latestVersionRow.Version >= updaters.Last().Version && !updaters.Any(u => lastUseVersion != null && u.Version > lastUseVersion && u.ContainsPatch))
      {
        return DatabaseVersionCheckResult.UpgradeNotNeeded;
      }
      return DatabaseVersionCheckResult.UpgradeNeeded;
    }

    public static ISqlDatabaseVersionUpdater[] GetUpgraders(DatabaseVersionRow latestVersionRow, DatabaseLastUseRow lastUseRow, ISqlDatabaseVersionUpdater[] updaters)
    {
      // The last-use version takes precedence over the latest version row. When neither exists,
      // every updater is returned.
      var checkVersion = lastUseRow != null ?
        Version.Parse(lastUseRow.Details.DatabaseVersion) :
        latestVersionRow?.Version;
      return updaters.Where(t => checkVersion == null || t.Version > checkVersion).ToArray();
    }
  }
}
