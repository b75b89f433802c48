/*
 * Keeps an in-memory copy of all values of one store, versioned by timestamp. The constructor
 * subscribes to the store's saved events and feeds each saved value into a
 * TimestampedValueCacheManager. RefreshAsync reloads the whole list and merges it through the same
 * manager. One lock guards the manager, since the event callback and the refresh can touch it from
 * different threads.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Caching
{
    /// <summary>All values of one store: loaded by <see cref="RefreshAsync"/>, then kept current from the store's saved events.</summary>
    public abstract class TimestampedValueCache<TKey, TValue> : IDisposable where TValue : class
    {
        private readonly Func<CancellationToken, Task<TValue[]>> _getAllAsync;
        private readonly TimestampedValueCacheManager<TKey, TValue> _cacheManager;
        private readonly IDisposable _savedSubscription;
        private readonly object _syncRoot = new object();

        protected TimestampedValueCache(
            Func<CancellationToken, Task<TValue[]>> getAllAsync,
            Func<TValue, RandomSequence> getTimestamp,
            Func<TValue, TKey> getKey,
            IObservable<(TKey Key, TValue ValueAfterSave)> savedObservable)
        {
            _getAllAsync = getAllAsync;
            _cacheManager = new TimestampedValueCacheManager<TKey, TValue>(getTimestamp, getKey);
            // The subscription starts in the constructor, so events can arrive before the first
            // RefreshAsync; their values stay if their Sequence is higher than that of the value
            // the refresh later loads.
            _savedSubscription = savedObservable.Subscribe(saved =>
            {
                lock (_syncRoot)
                    _cacheManager.Update(saved.Key, saved.ValueAfterSave);
            });
        }

        /// <summary>
        /// Returns an array copied under the lock, so callers can enumerate it while events keep
        /// changing the cache.
        /// </summary>
        protected TValue[] Values
        {
            get
            {
                lock (_syncRoot)
                    return _cacheManager.Values;
            }
        }

        public async Task RefreshAsync(CancellationToken cancellationToken)
        {
            // Snapshot taken before the load. UpdateList removes a value missing from the fresh
            // list only if it is still this same instance, so a value saved during the load is not
            // dropped.
            var cachedBefore = Values;
            var fresh = await _getAllAsync(cancellationToken).ConfigureAwait(false);
            // The load runs outside the lock, so events keep being applied while it is awaited;
            // the changes UpdateList returns are not used here.
            lock (_syncRoot)
                _cacheManager.UpdateList(cachedBefore, fresh);
        }

        /// <summary>
        /// Only the subscription is released; values already cached stay readable.
        /// </summary>
        public void Dispose()
        {
            _savedSubscription.Dispose();
        }
    }
}
