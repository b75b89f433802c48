using System;
using Shared.Storage.DatabaseRegistry;
using Shared.Storage.Databases;

namespace Shared.Storage.DatabaseVersioning
{
    public interface ISqlDatabaseVersionUpdater
    {
        Version Version { get; }

        /// <summary>True when <see cref="Patch"/> is to run again on a database that a program older than this version used.</summary>
        bool ContainsPatch { get; }

        DatabaseVersionRow Upgrade(IDatabaseQueryable queryable, DatabaseRegistryTable registryTable, string databaseName, DatabaseVersionRow latestVersionRow, SetDatabaseVersion setDatabaseVersion);

        void Patch(IDatabaseQueryable queryable, string databaseName);
    }
}
