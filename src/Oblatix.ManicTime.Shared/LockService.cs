using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Shared
{
    /// <summary>
    /// Exclusive locks on string keys (compared ordinally): one holder per key, the others wait in turn.
    /// A lock not got within its timeout throws <see cref="TimeoutException"/>. Once disposed, the service
    /// gives no more locks and waiting callers get <see cref="ObjectDisposedException"/>; held locks can still be released.
    /// </summary>
    public class LockService : IDisposable
    {
        private readonly Dictionary<string, Entry> _entries = new Dictionary<string, Entry>(StringComparer.Ordinal);
        private readonly CancellationTokenSource _disposed = new CancellationTokenSource();

        public Task<IDisposable> LockSingleAsync(string key, TimeSpan timeout, CancellationToken cancellationToken)
        {
            return LockAsync(key, timeout, cancellationToken);
        }

        /// <summary>
        /// Locks every key or none. Keys are taken one by one in ordinal order, so two callers never wait on each other
        /// crosswise; the timeout covers all of them, and the keys already taken are released when one cannot be got.
        /// </summary>
        public async Task<IDisposable> LockManyAsync(string[] keys, TimeSpan timeout, CancellationToken cancellationToken)
        {
            var orderedKeys = keys.Distinct(StringComparer.Ordinal).OrderBy(k => k, StringComparer.Ordinal).ToArray();
            var stopwatch = Stopwatch.StartNew();
            var heldLocks = new List<IDisposable>(orderedKeys.Length);
            try
            {
                foreach (var key in orderedKeys)
                {
                    var remaining = timeout == Timeout.InfiniteTimeSpan
                        ? timeout
                        : TimeSpan.FromTicks(Math.Max(0, (timeout - stopwatch.Elapsed).Ticks));
                    heldLocks.Add(await LockAsync(key, remaining, cancellationToken).ConfigureAwait(false));
                }
            }
            catch
            {
                ReleaseAll(heldLocks);
                throw;
            }

            return new Disposable(() => ReleaseAll(heldLocks));
        }

        public bool IsLocked(string key)
        {
            lock (_entries)
            {
                return _entries.TryGetValue(key, out var entry) && entry.Semaphore.CurrentCount == 0;
            }
        }

        public void Dispose()
        {
            _disposed.Cancel();
        }

        private async Task<IDisposable> LockAsync(string key, TimeSpan timeout, CancellationToken cancellationToken)
        {
            Entry entry;
            lock (_entries)
            {
                ObjectDisposedException.ThrowIf(_disposed.IsCancellationRequested, this);
                if (!_entries.TryGetValue(key, out entry))
                {
                    entry = new Entry();
                    _entries.Add(key, entry);
                }

                entry.References++;
            }

            bool isAcquired;
            try
            {
                using (var cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _disposed.Token))
                {
                    isAcquired = await entry.Semaphore.WaitAsync(timeout, cancellation.Token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (_disposed.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
            {
                Unreference(key, entry);
                throw new ObjectDisposedException(nameof(LockService));
            }
            catch
            {
                Unreference(key, entry);
                throw;
            }

            if (!isAcquired)
            {
                Unreference(key, entry);
                throw new TimeoutException($"The lock on '{key}' was not acquired in time.");
            }

            return new Disposable(() =>
            {
                entry.Semaphore.Release();
                Unreference(key, entry);
            });
        }

        private void Unreference(string key, Entry entry)
        {
            lock (_entries)
            {
                entry.References--;
                if (entry.References == 0)
                {
                    _entries.Remove(key);
                }
            }
        }

        private static void ReleaseAll(List<IDisposable> heldLocks)
        {
            for (var i = heldLocks.Count - 1; i >= 0; i--)
            {
                heldLocks[i].Dispose();
            }
        }

        private class Entry
        {
            public readonly SemaphoreSlim Semaphore = new SemaphoreSlim(1, 1);

            public int References;
        }
    }
}
