/*
 * The contract for bringing one database up to date through a provider. It checks whether the
 * version needs an upgrade or is incompatible, applies any pending update, records the last use,
 * and takes or releases a database lock, with the lock result given as a bool.
 */
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.DatabaseInitialization.Sql;

namespace Shared.Storage.DatabaseInitialization
{
    public interface IDatabaseUpdater
    {
        IDatabaseUpdaterProvider Provider { get; }
        string DatabaseName { get; }

        DatabaseVersionCheckResult CheckDatabaseVersion(IDatabaseUpdaterProvider provider);
        
        Task EnsureDatabaseUpdatedAsync(IDatabaseUpdaterProvider provider, CancellationToken cancellationToken);

        Task SetLastUseAsync(IDatabaseUpdaterProvider provider, CancellationToken cancellationToken);

        Task<bool> LockDatabaseAsync(CancellationToken cancellationToken);

        Task UnlockDatabaseAsync(CancellationToken cancellationToken);
    }
}
