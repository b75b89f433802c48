using System;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.DatabaseRegistry;
using Shared.Storage.DatabaseVersioning;
using Shared.Storage.Databases;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Linux;
using Oblatix.ManicTime.Shared.SystemInformation;

namespace Shared.Storage.DocumentDb.Sql
{
  public class SqlDocumentDbVersionUpdater_1_0_7_0 : ISqlDatabaseVersionUpdater
  {
    // version
    public Version Version { get; } = new Version(1, 0, 7, 0);

    // is patch
    public bool ContainsPatch { get; } = true;

    public SqlDocumentDbVersionUpdater_1_0_7_0(string keyColumnName)
    {
    }

    // upgrade
    public DatabaseVersionRow Upgrade(
      IDatabaseQueryable queryable,
      DatabaseRegistryTable registryTable,
      string databaseName,
      DatabaseVersionRow latestVersionRow,
      SetDatabaseVersion setDatabaseVersion)
    {
      // This check comes before the platform check, so a non-transactional queryable fails on
      // every platform.
      if (!(queryable is IDatabaseTransaction))
        throw new ArgumentException("Queryable must be transactional.");

      // patch
      Patch(queryable, databaseName);

      // set database version
      return setDatabaseVersion(queryable, databaseName, Version);
    }

    // patch
    public void Patch(IDatabaseQueryable queryable, string databaseName)
    {
      // check platform
      var systemInfo = SystemInfo.Current;
      // On any other platform or application the patch does nothing, yet Upgrade still records
      // version 1.0.7.0.
      if (!(systemInfo.IsLinuxOperatingSystem() && systemInfo.ApplicationName == "ManicTime"))
        return;

      // delete corrupted screenshot settings directory
      DeleteCorruptedScreenshotSettingsDirAsync(queryable, CancellationToken.None).Wait();
    }

    // delete corrupted screenshot settings directory
    private async Task DeleteCorruptedScreenshotSettingsDirAsync(IDatabaseQueryable queryable, CancellationToken cancellationToken)
    {
      // load screenshot settings
      var screenshotSettingsContent = await queryable.ExecuteScalarAsync("select Content from Document where DocumentType = 'Settings' and Id = 'screenshots'", cancellationToken).ConfigureAwait(false);
      // A database with no screenshots settings document has nothing to clean, so no update is
      // issued.
      if (screenshotSettingsContent == null)
        return;

      // delete directory
      var serializedScreenshotSettingsContent = new DynamicSettings(screenshotSettingsContent.ToString()).Delete("dir").Serialize();

      // save screenshot settings
      await queryable.ExecuteNonQueryAsync("update Document set Content = @Content where DocumentType = 'Settings' and Id = 'screenshots'", new DbQueryParameter[]
      {
        DbQueryParameter.Create("Content", serializedScreenshotSettingsContent),
      }, cancellationToken).ConfigureAwait(false);
    }
  }
}
