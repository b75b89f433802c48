/*
 * The low-level operations for one database used during updates. They open connections and close
 * the pool, run updates inside a queryable that must then be committed, and check for existence or
 * errors and create the database. They also take a temporary backup that can be swapped in, and
 * they check the version and pick upgraders from the latest version row, last-use row and
 * available updaters.
 */
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Databases;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.DatabaseVersioning;

namespace Shared.Storage.DatabaseInitialization
{
    public interface IDatabaseUpdaterProvider
    {
        string DatabaseKey { get; }
        string DatabaseName { get; }

        IDatabaseConnection OpenConnection();
        Task CloseConnectionPoolAsync(CancellationToken cancellationToken);

        IDatabaseQueryable StartUpdate();
        void CommitUpdate(IDatabaseQueryable queryable);
        bool DatabaseExists();
        string CheckDatabaseForErrors();
        void CreateDatabase();

        IDatabaseUpdaterProvider CreateTemporaryDatabaseBackup();

        void SwitchDatabaseWithTemporaryBackup(IDatabaseUpdaterProvider backup);

        DatabaseVersionCheckResult CheckDatabaseVersion(DatabaseVersionRow latestVersionRow, DatabaseLastUseRow lastUseRow, ISqlDatabaseVersionUpdater[] updaters);

        ISqlDatabaseVersionUpdater[] GetUpgraders(DatabaseVersionRow latestVersionRow, DatabaseLastUseRow lastUseRow, ISqlDatabaseVersionUpdater[] updaters);
    }
}
