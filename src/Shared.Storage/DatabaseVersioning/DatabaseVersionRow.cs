using System;

namespace Shared.Storage.DatabaseVersioning
{
    public class DatabaseVersionRow
    {
        public string DatabaseName { get; }
        public Version Version { get; }

        public DatabaseVersionRow(string databaseName, Version version)
        {
            DatabaseName = databaseName;
            Version = version;
        }
    }
}
