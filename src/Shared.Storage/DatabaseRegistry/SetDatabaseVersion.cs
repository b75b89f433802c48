/*
 * Callback type an updater uses to record a version it reached for a named database, returning the
 * resulting version row.
 */
using System;
using Shared.Storage.Databases;
using Shared.Storage.DatabaseVersioning;

namespace Shared.Storage.DatabaseRegistry
{
    public delegate DatabaseVersionRow SetDatabaseVersion(IDatabaseQueryable queryable, string databaseName, Version version, string description = null, string details = null);
}
