/*
 * Tests how ProcessDatabaseLockProvider decides lock ownership. A lock belongs to the process
 * identity of the provider that created it, and that owner counts as alive; a null lock has no
 * owner. A lock made under another process name belongs only to providers using that name, and a
 * lock naming a different process id is neither owned nor alive.
 */
using System.Diagnostics;
using System.Threading.Tasks;
using Shared.Storage.DatabaseInitialization.Locking;
using Xunit;

namespace Shared.Storage.Tests
{
    public class DatabaseLockTests
    {
        private class NamedProcess : IDatabaseLockCurrentProcessNameProvider
        {
            public string GetCurrentProcessName() => "storage-host";
        }

        [Fact]
        public async Task LockBelongsToTheProcessThatCreatedIt()
        {
            var provider = new ProcessDatabaseLockProvider();
            var databaseLock = provider.CreateLock();
            Assert.True(provider.IsLockOwnedByMe(databaseLock));
            Assert.True(await provider.IsLockOwnerAliveAsync(databaseLock));
            Assert.False(provider.IsLockOwnedByMe(null));
            Assert.False(await provider.IsLockOwnerAliveAsync(null));

            // Providers given the same name provider agree on ownership, while the default
            // provider neither owns this lock nor sees its owner alive.
            var namedLock = new ProcessDatabaseLockProvider(new NamedProcess()).CreateLock();
            Assert.True(new ProcessDatabaseLockProvider(new NamedProcess()).IsLockOwnedByMe(namedLock));
            Assert.False(provider.IsLockOwnedByMe(namedLock));
            Assert.False(await provider.IsLockOwnerAliveAsync(namedLock));
            Assert.True(await new ProcessDatabaseLockProvider(new NamedProcess()).IsLockOwnerAliveAsync(namedLock));

            // Only the process id differs from the current process, so a matching process name
            // alone does not make the lock owned or alive.
            var otherProcessLock = $"{{\"processId\": {Process.GetCurrentProcess().Id + 100000}, \"processName\": \"{Process.GetCurrentProcess().ProcessName}\"}}";
            Assert.False(provider.IsLockOwnedByMe(otherProcessLock));
            Assert.False(await provider.IsLockOwnerAliveAsync(otherProcessLock));
        }
    }
}
