/*
 * Builds an updater provider from SQL connection information.
 */
using Shared.Storage.DocumentDb.Sql;

namespace Shared.Storage.DatabaseInitialization.Sql
{
    public interface ISqlDatabaseUpdaterProviderFactory
    {
        IDatabaseUpdaterProvider Create(SqlConnectionInfo connectionInfo);
    }
}
