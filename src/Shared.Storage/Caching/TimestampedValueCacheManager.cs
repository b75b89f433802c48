using System;
using System.Collections.Generic;
using System.Linq;

namespace Shared.Storage.Caching
{
    /// <summary>Values by key, each replaced only by one with a later timestamp. Not thread safe: the caller holds its own lock.</summary>
    public class TimestampedValueCacheManager<TKey, TValue> where TValue : class
    {
        private readonly Func<TValue, RandomSequence> _getTimestamp;
        private readonly Func<TValue, TKey> _getKey;
        private readonly Dictionary<TKey, TValue> _values = new Dictionary<TKey, TValue>();
        private DateTime? _listUpdatedUtcTime;

        public TValue[] Values => _values.Values.ToArray();

        public TimestampedValueCacheManager(Func<TValue, RandomSequence> getTimestamp, Func<TValue, TKey> getKey)
        {
            _getTimestamp = getTimestamp;
            _getKey = getKey;
        }

        public TValue Get(TKey key)
        {
            return _values.TryGetValue(key, out var value) ? value : null;
        }

        public bool IsListStale(TimeSpan maxAge)
        {
            return _listUpdatedUtcTime == null || DateTime.UtcNow - _listUpdatedUtcTime.Value > maxAge;
        }

        /// <summary>Takes the whole list read from the database while <paramref name="cachedBefore"/> was cached; values updated meanwhile stay.</summary>
        public IEnumerable<CachedValueUpdated<TKey, TValue>> UpdateList(TValue[] cachedBefore, TValue[] fresh)
        {
            _listUpdatedUtcTime = DateTime.UtcNow;
            var freshKeys = fresh.Select(_getKey).ToHashSet();
            return cachedBefore
                .Where(v => !freshKeys.Contains(_getKey(v)) && ReferenceEquals(Get(_getKey(v)), v))
                .Select(v => Update(_getKey(v), null))
                .Concat(fresh.Select(v => Update(_getKey(v), v)))
                .Where(u => u != null)
                .ToList();
        }

        /// <summary>Applies one change (a null value removes the key); null when nothing changed.</summary>
        public CachedValueUpdated<TKey, TValue> Update(TKey key, TValue value)
        {
            var current = Get(key);
            if (value == null ? current == null : current != null && _getTimestamp(value).Sequence <= _getTimestamp(current).Sequence)
            {
                return null;
            }

            if (value == null)
            {
                _values.Remove(key);
            }
            else
            {
                _values[key] = value;
            }

            return new CachedValueUpdated<TKey, TValue>(key, value);
        }
    }
}
