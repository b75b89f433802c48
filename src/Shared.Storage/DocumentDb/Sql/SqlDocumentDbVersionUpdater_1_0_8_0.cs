using System;
using System.Threading.Tasks;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.DatabaseRegistry;
using Shared.Storage.DatabaseVersioning;
using Shared.Storage.Databases;
using Oblatix.ManicTime.Shared;
using System.Threading;

namespace Shared.Storage.DocumentDb.Sql
{
  public class SqlDocumentDbVersionUpdater_1_0_8_0 : ISqlDatabaseVersionUpdater
  {
    // version
    public Version Version { get; } = new Version(1, 0, 8, 0);

    // is patch
    public bool ContainsPatch { get; } = true;

    public SqlDocumentDbVersionUpdater_1_0_8_0(string keyColumnName)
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
      // This runs with no platform check, and Wait blocks until both the read and the write-back
      // have finished.
      DeleteDatabasePasswordAsync(queryable, CancellationToken.None).Wait();
    }

    // delete database password
    private async Task DeleteDatabasePasswordAsync(IDatabaseQueryable queryable, CancellationToken cancellationToken)
    {
      // load database settings
      var content = await queryable.ExecuteScalarAsync("select Content from Document where DocumentType = 'Settings' and Id = 'database'", cancellationToken).ConfigureAwait(false);
      // With no database settings document there is no stored entry to remove, so the update is
      // skipped.
      if (content == null)
        return;

      // delete password
      var newContent = new DynamicSettings(content.ToString()).Delete("password").Serialize();

      // save database settings
      await queryable.ExecuteNonQueryAsync("update Document set Content = @Content where DocumentType = 'Settings' and Id = 'database'", new DbQueryParameter[] 
      {
        DbQueryParameter.Create("Content", newContent)
      }, cancellationToken).ConfigureAwait(false);
    }
  }
}
