/*
 * Caches documents by string id, and each entry stores the document's RandomSequence timestamp and
 * a stopwatch that measures how long it has been cached. Update and Delete decide from the
 * timestamps or from the entry's age whether to replace or drop an entry. Both run under a lock on
 * the dictionary, so their check-then-change steps do not interleave. Getters read without that
 * lock and return nothing while caching is disabled.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Oblatix.ManicTime.Shared.Helpers;

namespace Shared.Storage.DocumentCaching
{
    public class TimestampedDocumentWithAgeCache<TDocument> : ICacheThings
        where TDocument : class
    {
        public TimestampedDocumentWithAgeCache(Func<TDocument, string> getId, Func<TDocument, RandomSequence> getTimestamp)
        {
            _getId = getId;
            _getTimestamp = getTimestamp;
        }

        /// <summary>
        /// Returns the document that is cached after the call, which is the existing entry's
        /// document when the new one is rejected; while caching is disabled the argument comes back
        /// unchanged.
        /// </summary>
        public TDocument Update(TDocument document, TimeSpan? documentAge)
        {
            if (_enabled == false)
                return document;

            lock (_cache)
            {
                // You may update the document with a newer version only or
                // if the cache has not been updated lately (TimeSpan).
                return _cache.AddOrUpdate(_getId(document), _ => CreateCacheEntry(document), (_, cachedEntry) =>
                {
                    if (ShouldUpdateCachedDocument(cachedEntry, _getTimestamp(document), documentAge))
                        return CreateCacheEntry(document);

                    return cachedEntry;
                }).Document;
            }
        }

        private bool ShouldUpdateCachedDocument(TimestampedDocumentWithAgeCacheEntry<TDocument> cacheEntry, RandomSequence documentTimestamp, TimeSpan? documentAge)
        {
            // An equal timestamp keeps the existing entry, so its age is not reset.
            if (cacheEntry.DocumentTimestamp.Equals(documentTimestamp))
                return false;

            // With an age given, sequence order is ignored. Example: with a documentAge of 5
            // seconds, an entry cached 6 seconds ago is replaced even by an older sequence, while
            // one cached 3 seconds ago is kept.
            if (documentAge != null)
                return cacheEntry.Age > documentAge;

            // Without an age, only a higher sequence replaces the entry.
            return cacheEntry.DocumentTimestamp.Sequence < documentTimestamp.Sequence;
        }

        public TDocument Delete(string documentId, TimeSpan? deleteAge)
        {
            if (_enabled == false)
                return null;

            lock (_cache)
            {
                var cachedEntry = _cache.GetValueOrDefault(documentId);
                if (cachedEntry == null)
                    return null;

                // A null deleteAge removes the entry unconditionally; otherwise only an entry
                // older than deleteAge is removed. The cached document is returned either way, so
                // the result does not show whether it was removed.
                if (deleteAge == null || cachedEntry.Age > deleteAge)
                    _cache.TryRemove(documentId, out cachedEntry);

                return cachedEntry?.Document;
            }
        }

        private TimestampedDocumentWithAgeCacheEntry<TDocument> CreateCacheEntry(TDocument document)
        {
            return new(document, _getTimestamp(document));
        }

        public IEnumerable<TDocument> GetAll()
        {
            if (_enabled == false)
                return Enumerable.Empty<TDocument>();

            // Projects the dictionary's values lazily, without taking the lock.
            return _cache.Values.Select(ce => ce.Document);
        }

        public TDocument Get(string documentId)
        {
            if (_enabled == false)
                return null;

            var entry = _cache.GetValueOrDefault(documentId);
            return entry?.Document;
        }

        public IEnumerable<TimestampedDocumentWithAgeCacheEntry<TDocument>> GetAllEntries()
        {
            if (_enabled == false)
                return Enumerable.Empty<TimestampedDocumentWithAgeCacheEntry<TDocument>>();

            return _cache.Values;
        }

        public TimestampedDocumentWithAgeCacheEntry<TDocument> GetEntry(string documentId)
        {
            return _enabled == false ? null : _cache.GetValueOrDefault(documentId);
        }

        public void EnableCache(bool enabled)
        {
            _enabled = enabled;
            // Switching in either direction empties the cache.
            _cache.Clear();
        }


        private readonly Func<TDocument, string> _getId;
        private readonly Func<TDocument, RandomSequence> _getTimestamp;
        private readonly ConcurrentDictionary<string, TimestampedDocumentWithAgeCacheEntry<TDocument>> _cache = new();
        private bool _enabled = true;
    }

    public class TimestampedDocumentWithAgeCacheEntry<TDocument>
    {
        private readonly Stopwatch _stopwatch;

        public TDocument Document { get; }
        public RandomSequence DocumentTimestamp { get; }

        /// <summary>
        /// Time since this entry was created; replacing an entry starts its age again from zero.
        /// </summary>
        public TimeSpan Age => _stopwatch.Elapsed;

        public TimestampedDocumentWithAgeCacheEntry(TDocument document, RandomSequence documentTimestamp)
        {
            Document = document;
            DocumentTimestamp= documentTimestamp;
            _stopwatch = Stopwatch.StartNew();
        }
    }
}
