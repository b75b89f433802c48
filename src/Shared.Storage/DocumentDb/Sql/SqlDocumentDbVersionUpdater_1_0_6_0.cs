using System;
using System.Threading;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.DatabaseRegistry;
using Shared.Storage.DatabaseVersioning;
using Shared.Storage.Databases;

namespace Shared.Storage.DocumentDb.Sql
{
  public class SqlDocumentDbVersionUpdater_1_0_6_0 : ISqlDatabaseVersionUpdater
  {
    // version
    public Version Version { get; } = new Version(1, 0, 6, 0);

    // is patch
    public bool ContainsPatch { get; } = true;

    public SqlDocumentDbVersionUpdater_1_0_6_0(string keyColumnName)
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
      // Only rows whose Timestamp is NULL change, so documents that already have a timestamp keep
      // their value, and running the statement again changes nothing.
      queryable.ExecuteNonQueryAsync("update Document set Timestamp = '1,1' where DocumentType = 'ScreenshotEnvironment' and Timestamp is NULL", CancellationToken.None).Wait();
    }
  }
}
