using System;
using System.Threading;
using Shared.Storage.DatabaseRegistry;
using Shared.Storage.DatabaseVersioning;
using Shared.Storage.Databases;

namespace Shared.Storage.DocumentDb.Sql
{
  public class SqlDocumentDbVersionUpdater_1_0_0_0 : ISqlDatabaseVersionUpdater
  {
    // version
    public Version Version { get; } = new Version(1, 0, 0, 0);

    // is patch
    public bool ContainsPatch { get; } = false;

    /// <summary>
    /// Spliced into the SQL text as it is, not passed as a parameter, so it has to be a valid
    /// column name.
    /// </summary>
    private readonly string _keyColumnName;

    public SqlDocumentDbVersionUpdater_1_0_0_0(string keyColumnName)
    {
      _keyColumnName = keyColumnName;
    }

    // upgrade: create the document table
    public DatabaseVersionRow Upgrade(
      IDatabaseQueryable queryable,
      DatabaseRegistryTable registryTable,
      string databaseName,
      DatabaseVersionRow latestVersionRow,
      SetDatabaseVersion setDatabaseVersion)
    {
      // Requires a transaction, so the table and the version row are written together under the
      // caller's commit.
      if (!(queryable is IDatabaseTransaction))
        throw new ArgumentException("Queryable must be transactional.");

      // Id is unique within a document type, and so is the key column; the two indexes serve
      // lookups by IndexValue and by Owner within a type. Wait blocks because Upgrade is
      // synchronous.
      queryable.ExecuteNonQueryAsync(
        "create table Document (" +
        "DocumentType text not null, Id text not null, " + _keyColumnName + " text not null, IndexValue text, Owner text, " +
        "UpdatedUtcTime timestamp not null, Timestamp text, Content text, " +
        "primary key (DocumentType, Id), unique (DocumentType, " + _keyColumnName + ")); " +
        "create index on Document (DocumentType, IndexValue); " +
        "create index on Document (DocumentType, Owner)",
        CancellationToken.None).Wait();

      // set database version
      return setDatabaseVersion(queryable, databaseName, Version);
    }

    // patch: none
    public void Patch(IDatabaseQueryable queryable, string databaseName)
    {
    }
  }
}
