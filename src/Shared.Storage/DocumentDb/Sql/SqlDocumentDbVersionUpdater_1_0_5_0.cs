using System;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.DatabaseRegistry;
using Shared.Storage.DatabaseVersioning;
using Shared.Storage.Databases;
using Oblatix.ManicTime.Shared;

namespace Shared.Storage.DocumentDb.Sql
{
  public class SqlDocumentDbVersionUpdater_1_0_5_0 : ISqlDatabaseVersionUpdater
  {
    // version
    public Version Version { get; } = new Version(1, 0, 5, 0);

    // is patch
    public bool ContainsPatch { get; } = true;

    public SqlDocumentDbVersionUpdater_1_0_5_0(string keyColumnName)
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
      // Non-transactional queryables are rejected so that the deletions and the version record go
      // through the same transaction.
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
      // get statistics groups
      var statisticsGroups = queryable.EnumerateValues("select Id, Content from Document where DocumentType = 'StatisticsGroup'").Select(r => new
      {
        Id = r[0].AsString(),
        Content = (dynamic)JObject.Parse(r[1].AsString()),
      }).Select(x => new
      {
        DocumentId = x.Id,
        StatisticsGroupType = x.Content.statisticsGroupType
      }).Where(t => t.StatisticsGroupType == 5).ToArray();

      // delete statistics group
      foreach (var statisticsGroup in statisticsGroups)
      {
        // The ids were collected with ToArray, so the select has finished before any delete runs.
        // The DocumentType condition limits each delete to a StatisticsGroup document with that
        // Id.
        queryable.ExecuteNonQueryAsync("delete from Document where DocumentType = 'StatisticsGroup' and Id = @Id", new DbQueryParameter[]
        {
          DbQueryParameter.Create("Id", statisticsGroup.DocumentId)
        }, CancellationToken.None).Wait();
      }
    }
  }
}
