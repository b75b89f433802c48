/*
 * An async lock with one holder at a time, released by disposing what LockAsync returns; it is not
 * reentrant, so a holder awaiting it again waits forever.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Shared.AsyncHelpers
{
    public class AsyncLock
    {
        private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);

        public async Task<IDisposable> LockAsync(CancellationToken cancellationToken = default)
        {
            await _semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
            return new Disposable(() => _semaphore.Release());
        }
    }
}
