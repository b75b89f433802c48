/*
 * Keeps a bounded key-value cache under one lock: a dictionary finds each key's node in a linked
 * list ordered from most to least recently used. Setting a value puts it at the front and then
 * evicts from the back until the count and size limits hold; reading moves the entry to the front,
 * or drops it when it has aged. Every removal goes through RemoveNode, which keeps the list, the
 * dictionary and the running size total in step.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Oblatix.ManicTime.Shared.Helpers
{
    /// <summary>
    /// A thread-safe cache that drops its least recently used entries while it holds more than <c>maxCount</c> entries
    /// or their sizes (<c>getSize</c>, 1 each without it) add up to more than <c>maxTotalSize</c>; a null limit does not apply.
    /// An entry bigger than <c>maxTotalSize</c> on its own is not kept; an entry set longer than <c>maxAge</c> ago counts as absent.
    /// </summary>
    public class LruCache<TKey, TValue>
    {
        private readonly int? _maxCount;
        private readonly TimeSpan? _maxAge;
        private readonly int? _maxTotalSize;
        private readonly Func<TValue, int> _getSize;
        /// <summary>
        /// Maps each key to its node in _entriesByLastUse; both structures hold the same entries at
        /// all times.
        /// </summary>
        private readonly Dictionary<TKey, LinkedListNode<Entry>> _nodes = new Dictionary<TKey, LinkedListNode<Entry>>();
        /// <summary>
        /// First is the most recently set or read entry, Last is the next one to evict.
        /// </summary>
        private readonly LinkedList<Entry> _entriesByLastUse = new LinkedList<Entry>();
        /// <summary>
        /// Sum of Size over all held entries; a long, so adding many int sizes does not wrap.
        /// </summary>
        private long _totalSize;

        public LruCache(int? maxCount, TimeSpan? maxAge, int? maxTotalSize, Func<TValue, int> getSize)
        {
            _maxCount = maxCount;
            _maxAge = maxAge;
            _maxTotalSize = maxTotalSize;
            _getSize = getSize;
        }

        public TValue this[TKey key]
        {
            set
            {
                // Size and timestamp are taken before locking, so a slow getSize does not hold the
                // lock. Reads never refresh the timestamp, so age counts from the last set, not
                // the last use.
                var entry = new Entry(key, value, _getSize == null ? 1 : _getSize(value), Stopwatch.GetTimestamp());
                lock (_nodes)
                {
                    // An old value under the same key is dropped first, freeing its size and
                    // making room for the Add below, which would throw on a duplicate key.
                    if (_nodes.TryGetValue(key, out var node))
                    {
                        RemoveNode(node);
                    }

                    // An oversized value is not stored, and since the old value was already
                    // removed, the key ends up absent.
                    if (_maxTotalSize != null && entry.Size > _maxTotalSize.Value)
                    {
                        return;
                    }

                    _nodes.Add(key, _entriesByLastUse.AddFirst(entry));
                    _totalSize += entry.Size;
                    // Evicts from the back: with maxCount 2 holding A (older) and B, setting C
                    // leaves B and C. The Count check stops the loop once the list is empty.
                    while (_entriesByLastUse.Count > 0 && IsBeyondLimits())
                    {
                        RemoveNode(_entriesByLastUse.Last);
                    }
                }
            }
        }

        public TValue GetValueOrDefault(TKey key)
        {
            lock (_nodes)
            {
                if (!_nodes.TryGetValue(key, out var node))
                {
                    return default(TValue);
                }

                // Expired entries are removed only when read; until then a stale entry still
                // counts toward the count and size limits.
                if (_maxAge != null && Stopwatch.GetElapsedTime(node.Value.SetTimestamp) > _maxAge.Value)
                {
                    RemoveNode(node);
                    return default(TValue);
                }

                // The same node object is moved to the front, so the reference stored in _nodes
                // stays valid.
                _entriesByLastUse.Remove(node);
                _entriesByLastUse.AddFirst(node);
                return node.Value.Value;
            }
        }

        /// <summary>
        /// Returns whether the key was present; an expired entry that has not been read yet still
        /// counts as present.
        /// </summary>
        public bool Remove(TKey key)
        {
            lock (_nodes)
            {
                if (!_nodes.TryGetValue(key, out var node))
                {
                    return false;
                }

                RemoveNode(node);
                return true;
            }
        }

        /// <summary>Removes every entry that matches; returns how many were removed.</summary>
        public int Remove(Func<TKey, TValue, bool> predicate)
        {
            lock (_nodes)
            {
                var removedCount = 0;
                // Walks from most to least recently used. The predicate runs while the lock is
                // held, so other callers wait until the walk ends.
                var node = _entriesByLastUse.First;
                while (node != null)
                {
                    // Next is read before a possible removal, because a node removed from a
                    // LinkedList no longer links to its neighbours.
                    var next = node.Next;
                    if (predicate(node.Value.Key, node.Value.Value))
                    {
                        RemoveNode(node);
                        removedCount++;
                    }

                    node = next;
                }

                return removedCount;
            }
        }

        /// <summary>
        /// A null limit never triggers, and both checks use &gt;, so a total exactly equal to the
        /// limit is allowed.
        /// </summary>
        private bool IsBeyondLimits()
        {
            return (_maxCount != null && _nodes.Count > _maxCount.Value)
                || (_maxTotalSize != null && _totalSize > _maxTotalSize.Value);
        }

        /// <summary>
        /// All removals pass through here so that the list, the dictionary and _totalSize change
        /// together.
        /// </summary>
        private void RemoveNode(LinkedListNode<Entry> node)
        {
            _entriesByLastUse.Remove(node);
            _nodes.Remove(node.Value.Key);
            _totalSize -= node.Value.Size;
        }

        /// <summary>
        /// Immutable record of one cached value; it keeps its Key so that eviction from the list
        /// can also remove the dictionary entry.
        /// </summary>
        private class Entry
        {
            public Entry(TKey key, TValue value, int size, long setTimestamp)
            {
                Key = key;
                Value = value;
                Size = size;
                SetTimestamp = setTimestamp;
            }

            public TKey Key { get; }

            public TValue Value { get; }

            public int Size { get; }

            public long SetTimestamp { get; }
        }
    }
}
