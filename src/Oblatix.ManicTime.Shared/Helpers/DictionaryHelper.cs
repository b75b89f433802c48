/*
 * Extension helpers that read a dictionary entry or fall back to the type's default, fetch or
 * create an entry, and set an entry whether or not it exists. The three GetValueOrDefault
 * overloads cover the interface, the concrete Dictionary and ConcurrentDictionary, so a call on
 * each of those types binds to an exact match.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Oblatix.ManicTime.Shared.Helpers
{
    public static class DictionaryHelper
    {
        public static TValue GetValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
        {
            return dictionary.TryGetValue(key, out var value) ? value : default(TValue);
        }

        public static TValue GetValueOrDefault<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key)
        {
            return dictionary.TryGetValue(key, out var value) ? value : default(TValue);
        }

        public static TValue GetValueOrDefault<TKey, TValue>(this ConcurrentDictionary<TKey, TValue> dictionary, TKey key)
        {
            return dictionary.TryGetValue(key, out var value) ? value : default(TValue);
        }

        /// <summary>
        /// Looks up first and calls createValue only when the key is missing, so the factory runs
        /// at most once per call and an existing value is returned untouched.
        /// </summary>
        public static TValue GetOrAdd<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, Func<TKey, TValue> createValue)
        {
            if (!dictionary.TryGetValue(key, out var value))
            {
                value = createValue(key);
                dictionary.Add(key, value);
            }
            return value;
        }

        /// <summary>
        /// The indexer setter inserts a missing key and overwrites an existing one, so unlike Add
        /// it never throws on a duplicate key.
        /// </summary>
        public static void AddOrUpdate<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue value)
        {
            dictionary[key] = value;
        }
    }
}
