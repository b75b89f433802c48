/*
 * Creates lock values, tells whether a value belongs to this process, and checks whether the
 * lock's owner is still alive.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.DatabaseInitialization.Locking
{
    public interface IDatabaseLockProvider
    {
        bool IsLockOwnedByMe(string value);

        Task<bool> IsLockOwnerAliveAsync(string value, CancellationToken cancellationToken = default);
        string CreateLock();
    }
}
