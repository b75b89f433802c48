namespace Shared.Storage.DatabaseVersioning
{
    public class DatabaseLastUseRow
    {
        public DatabaseLastUseDetails Details { get; }

        public DatabaseLastUseRow(DatabaseLastUseDetails details)
        {
            Details = details;
        }
    }

    public class DatabaseLastUseDetails
    {
        /// <summary>The newest database version known to the program that last used the database.</summary>
        public string DatabaseVersion { get; }

        public DatabaseLastUseDetails(string databaseVersion)
        {
            DatabaseVersion = databaseVersion;
        }
    }
}
