/*
 * Gives each string key its own one-holder async lock, so callers with different keys never wait
 * on each other. A per-key count covers the holder and all waiters; at zero the entry is dropped
 * if removeUnusedKeys is set.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Shared.AsyncHelpers
{
    public class AsyncLockWithKey
    {
        private readonly bool _removeUnusedKeys;
        private readonly Dictionary<string, Entry> _entries = new Dictionary<string, Entry>();

        public AsyncLockWithKey(bool removeUnusedKeys)
        {
            _removeUnusedKeys = removeUnusedKeys;
        }

        public async Task<IDisposable> LockAsync(string key, CancellationToken cancellationToken)
        {
            Entry entry;
            lock (_entries)
            {
                if (!_entries.TryGetValue(key, out entry))
                {
                    entry = new Entry();
                    _entries.Add(key, entry);
                }

                // Counted under the dictionary lock before waiting, so the entry cannot be removed
                // while this caller waits on its semaphore.
                entry.References++;
            }

            try
            {
                await entry.Semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                // A cancelled or failed wait gives back its reference without releasing the
                // semaphore it never took.
                Unreference(key, entry);
                throw;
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
                // Example: two callers on one key make the count 2; the first release leaves 1 and
                // keeps the entry, the second leaves 0 and removes it, and a later call makes a
                // new entry.
                if (entry.References == 0 && _removeUnusedKeys)
                {
                    _entries.Remove(key);
                }
            }
        }

        private class Entry
        {
            public readonly SemaphoreSlim Semaphore = new SemaphoreSlim(1, 1);

            public int References;
        }
    }
}
