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
  public class SqlDocumentDbVersionUpdater_1_0_3_0 : ISqlDatabaseVersionUpdater
  {
    // version
    public Version Version { get; } = new Version(1, 0, 3, 0);

    // is patch
    public bool ContainsPatch { get; } = true;

    /// <summary>
    /// Column name written directly into the update statement text, because a column name cannot be
    /// passed as a query parameter.
    /// </summary>
    private readonly string _keyColumnName;

    public SqlDocumentDbVersionUpdater_1_0_3_0(string keyColumnName)
    {
      _keyColumnName = keyColumnName;
    }

    // upgrade
    public DatabaseVersionRow Upgrade(
      IDatabaseQueryable queryable,
      DatabaseRegistryTable registryTable,
      string databaseName,
      DatabaseVersionRow latestVersionRow,
      SetDatabaseVersion setDatabaseVersion)
    {
      // Patch and the version record must run on the caller's transaction, so any other queryable
      // is rejected before a row is touched.
      if (!(queryable is IDatabaseTransaction))
        throw new ArgumentException("Queryable must be transactional.");

      // patch
      Patch(queryable, databaseName);

      // set database version
      return setDatabaseVersion(
        queryable,
        databaseName,
        Version);
    }

    // patch
    public void Patch(
      IDatabaseQueryable queryable,
      string databaseName)
    {
      // get environment identifier
      var environmentId = queryable
        .ExecuteScalarAsync("select Id from Document where DocumentType = 'Environment'", CancellationToken.None)
        .Result
        .AsString();
      // Without an Environment document no timeline can match, so the patch ends here and Upgrade
      // still records the version.
      if (environmentId == null)
        return;

      // get timelines
      var timelines = queryable
        .EnumerateValues("select Id, Owner, Content from Document where DocumentType = 'Timeline'")
        .Select(r => new
        {
          Id = r[0].AsString(),
          Owner = r[1].AsInt32(),
          Content = (dynamic)JObject.Parse(r[2].AsString()),
        });

      // select tag timelines of the environment
      var updateTimelines = timelines.Select(x => new
      {
        TimelineKey = x.Id,
        OwnerId = x.Owner,
        EnvironmentId = x.Content.environmentId,
        SchemaName = x.Content.schema.type.name
      }).Where(t => t.EnvironmentId == environmentId && t.SchemaName == "ManicTime/Tags").ToArray();

      // update timelines
      foreach (var updateTimeline in updateTimelines)
      {
        // The matching set was materialized with ToArray, so every Timeline row is read before the
        // first update runs. For example, a timeline with owner 7 gets the key 'tag-7'.
        queryable.ExecuteNonQueryAsync($"update Document set {_keyColumnName} = 'tag-{updateTimeline.OwnerId}' " +
                                       "where DocumentType = 'Timeline' and Id = @Id", new DbQueryParameter[]
        {
          DbQueryParameter.Create("Id", updateTimeline.TimelineKey)
        }, CancellationToken.None).Wait();
      }
    }
  }
}
