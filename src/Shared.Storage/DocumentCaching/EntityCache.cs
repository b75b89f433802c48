/*
 * Keeps an in-memory copy of entities loaded from a database and refreshes it lazily. It compares
 * each entity's RandomSequence timestamp with the database and reloads only the entities that
 * differ. Readers call GetAsync or GetSingleAsync, while Update, Delete and the Invalidate
 * overloads only record pending work under _syncRoot. A read is served from the dictionary while
 * the cache is young and nothing is pending; otherwise it takes the async lock, so one refresh
 * runs at a time, queries timestamps, loads changed entities and commits. EnableCacheAsync
 * switches caching on or off and wipes all state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Profiling;
using Shared.Storage.Databases;

namespace Shared.Storage.DocumentCaching
{
    public class EntityCache<T, TId> : ICacheThingsAsync
    {
        /// <summary>
        /// GetAsync passes a null id array when it needs every timestamp or every entity, so both
        /// query delegates must treat null as all ids. maxAge is how long the cache may be served
        /// before a full timestamp check.
        /// </summary>
        public EntityCache(Func<T, TId> getId,
            Func<T, RandomSequence> getTimestamp,
            Func<IDatabaseConnection, TId[], CancellationToken, Task<Dictionary<TId, RandomSequence>>> getTimestampsFromDb,
            Func<IDatabaseConnection, TId[], CancellationToken, Task<T[]>> getEntitiesFromDb,
            TimeSpan maxAge)
        {
            _getId = getId;
            _getTimestamp = getTimestamp;
            _getTimestampsFromDb = getTimestampsFromDb;
            _getEntitiesFromDb = getEntitiesFromDb;
            _maxAge = maxAge;
        }

        public async Task<T> GetSingleAsync(Func<CancellationToken, Task<EntityCacheDatabaseConnection>> openConnectionAsync, TId entityId, CancellationToken cancellationToken)
        {
            using var profilerTask = Profiler.Task(TaskNameGetSingle);

            // Gives default(T) for an id that does not exist, since the lookup drops missing ids.
            var entities = await GetAsync(openConnectionAsync, new[] { entityId }, cancellationToken).ConfigureAwait(false);
            return entities.FirstOrDefault();
        }

        /// <summary>
        /// Null entityIds asks for every entity; otherwise the result keeps the order of entityIds
        /// and leaves out ids that do not exist. The token only limits the wait for the update
        /// lock, because the database calls use CancellationToken.None.
        /// </summary>
        public async Task<T[]> GetAsync(Func<CancellationToken, Task<EntityCacheDatabaseConnection>> openConnectionAsync, TId[] entityIds, CancellationToken cancellationToken)
        {
            using var profilerTask = Profiler.Task(TaskNameGet);

            if (_cacheEnabled == false)
                return await GetEntitiesFromDb(openConnectionAsync, entityIds).ConfigureAwait(false);

            // Fast path that avoids the async lock.
            lock (_syncRoot)
            {
                if (IsCacheCurrent())
                    return GetEntitiesFromEntitiesById(entityIds);
            }

            // Callers queued here check again once inside, because the refresh that held the lock
            // may already have made the cache current.
            using (await _asyncLock.LockAsync(cancellationToken).ConfigureAwait(false))
            {
                using var updateLockProfilerTask = Profiler.Task("EntityCache.Get (inside update lock)");

                lock (_syncRoot)
                {
                    // Pending Update and Delete calls are applied first, since they alone may make
                    // the cache current again.
                    ApplyEntityUpdates();

                    if (IsCacheCurrent()) return GetEntitiesFromEntitiesById(entityIds);
                }

                using (Profiler.Task("EntityCache.Get (update)"))
                {
                    KeyValuePair<TId, int>[] invalidatedEntities;
                    lock (_syncRoot)
                        invalidatedEntities = _invalidated.ToArray();

                    Dictionary<TId, RandomSequence> dbTimestamps;
                    HashSet<TId> entitiesToDelete;

                    // A young cache only rechecks the invalidated ids, and an id missing from the
                    // result has been deleted. Past maxAge, or after Invalidate(), all timestamps
                    // are loaded, and any cached id absent from them is dropped.
                    if (IsCacheYoung() && invalidatedEntities.Any())
                    {
                        Profiler.Info("InvalidatedEntities", invalidatedEntities.Length.ToString());

                        dbTimestamps = await GetTimestampsFromDb(openConnectionAsync, invalidatedEntities.Select(d => d.Key).ToArray()).ConfigureAwait(false);
                        entitiesToDelete = invalidatedEntities.Select(kv => kv.Key).Except(dbTimestamps.Keys).ToHashSet();
                    }
                    else
                    {
                        dbTimestamps = await GetTimestampsFromDb(openConnectionAsync, null).ConfigureAwait(false);
                        Profiler.Info("DbTimestamps", dbTimestamps.Count.ToString());
                        entitiesToDelete = _entityById.Keys.Where(tk => !dbTimestamps.ContainsKey(tk)).ToHashSet();
                    }

                    HashSet<TId> entitiesToUpdateOrAdd;
                    lock (_syncRoot)
                    {
                        // Runs again because Update or Delete may have been called during the
                        // timestamp query. After that, ids that are not cached or whose database
                        // timestamp differs are chosen for reloading.
                        ApplyEntityUpdates();
                        entitiesToUpdateOrAdd = dbTimestamps
                            .Where(kv => !_entityById.TryGetValue(kv.Key, out var entity) || _getTimestamp(entity).Equals(kv.Value) == false)
                            .Select(kv => kv.Key).ToHashSet();
                    }

                    T[] updatedEntitiesOrNew;
                    if (entitiesToUpdateOrAdd.Any())
                    {
                        updatedEntitiesOrNew = await GetEntitiesFromDb(openConnectionAsync, entitiesToUpdateOrAdd.ToArray());
                        // An id that had a timestamp but no entity was deleted between the two
                        // queries. Example: ids {a,b} requested, only a returned, so b joins the
                        // deletions.
                        entitiesToUpdateOrAdd.Except(updatedEntitiesOrNew.Select(t => _getId(t))).Each(tk => { entitiesToDelete.Add(tk); });
                    }
                    else
                    {
                        updatedEntitiesOrNew = new T[0];
                    }

                    lock (_syncRoot)
                    {
                        // Restarting marks the cache fresh for another maxAge, and lets the
                        // ApplyEntityUpdates below keep pending changes instead of discarding
                        // them.
                        _age.Restart();

                        entitiesToDelete.Each(tk => _entityById.Remove(tk));
                        updatedEntitiesOrNew.Each(t => _entityById[_getId(t)] = t);

                        // ApplyEntityUpdates rebuilds the all-entities array only when it changed
                        // something, so otherwise it is rebuilt here to pick up the database
                        // changes.
                        if (ApplyEntityUpdates() == false)
                            UpdateEntitiesArray();

                        // Ids that were invalidated again while this refresh ran stay marked, so
                        // the next read checks them again.
                        RemoveInvalidatedEntities(invalidatedEntities);

                        return GetEntitiesFromEntitiesById(entityIds);
                    }
                }
            }
        }

        private async Task<Dictionary<TId, RandomSequence>> GetTimestampsFromDb(Func<CancellationToken, Task<EntityCacheDatabaseConnection>> openConnectionAsync, TId[] entityIds)
        {
            if (entityIds?.Length == 0)
                return new Dictionary<TId, RandomSequence>();

            using var profilerTask = Profiler.Task("EntityCache.GetTimestampsFromDb");

            if (entityIds == null)
                Profiler.Info("All");

            using var connection = await openConnectionAsync(CancellationToken.None).ConfigureAwait(false);
            // Above 100 ids the query asks for all timestamps instead; callers work with the
            // larger dictionary because they look ids up in it.
            return await _getTimestampsFromDb(connection.Connection, entityIds?.Length > 100 ? null : entityIds, CancellationToken.None).ConfigureAwait(false);
        }

        private async Task<T[]> GetEntitiesFromDb(Func<CancellationToken, Task<EntityCacheDatabaseConnection>> openConnectionAsync, TId[] entityIds)
        {
            if (entityIds?.Length == 0)
                return new T[0];

            using var profilerTask = Profiler.Task("EntityCache.GetEntitiesFromDb");

            if (entityIds == null)
                Profiler.Info("All");

            using var connection = await openConnectionAsync(CancellationToken.None).ConfigureAwait(false);
            // Uses the same 100-id cut-off: a larger request loads every entity, and GetAsync
            // stores all of them.
            return await _getEntitiesFromDb(connection.Connection, entityIds?.Length > 100 ? null : entityIds, CancellationToken.None).ConfigureAwait(false);
        }

        public void Update(T entity)
        {
            // Only recorded; a later Update for the same id before the next ApplyEntityUpdates
            // replaces this one.
            lock (_syncRoot) _updated[_getId(entity)] = entity;
        }

        public void Delete(T entity)
        {
            lock (_syncRoot) _deleted[_getId(entity)] = entity;
        }

        public void Invalidate()
        {
            // A stopped, zeroed stopwatch makes the cache old, so the next read reloads all
            // timestamps and drops pending changes.
            lock (_syncRoot) _age.Reset();
        }

        public void Invalidate(TId entityId)
        {
            lock (_syncRoot)
                InvalidateEntity(entityId);
        }

        public async Task EnableCacheAsync(bool enabled, CancellationToken cancellationToken)
        {
            // Holding the update lock ensures no refresh is running while the state is wiped.
            using var _ = await _asyncLock.LockAsync(cancellationToken).ConfigureAwait(false);

            lock (_syncRoot)
            {
                _cacheEnabled = enabled;

                _age.Reset();
                _entityById.Clear();
                _entities = null;
                _invalidated.Clear();
                _updated.Clear();
                _deleted.Clear();
            }
        }

        private bool ApplyEntityUpdates()
        {
            // The cache will reload everything anyway, so pending changes are dropped.
            if (_age.IsRunning == false)
            {
                _updated.Clear();
                _deleted.Clear();
                return false;
            }

            var changesApplied = false;
            // A delete removes the cached entity only when the timestamps match exactly; any other
            // cached version is invalidated so the database decides.
            foreach (var entity in _deleted.Values.ToArray())
            {
                if (_entityById.TryGetValue(_getId(entity), out var cachedEntity))
                {
                    if (_getTimestamp(cachedEntity).Equals(_getTimestamp(entity)))
                    {
                        _entityById.Remove(_getId(entity));
                        changesApplied = true;
                    }
                    else
                    {
                        InvalidateEntity(_getId(entity));
                    }
                }

                _deleted.Remove(_getId(entity));
            }

            foreach (var entity in _updated.Values.ToArray())
            {
                // Example: with a cached sequence of 5, an update at 6 replaces it. An update at 5
                // with a different random part invalidates the id, and an update at 4 is ignored.
                if (_entityById.TryGetValue(_getId(entity), out var cachedEntity) == false || _getTimestamp(cachedEntity).Sequence < _getTimestamp(entity).Sequence)
                {
                    _entityById[_getId(entity)] = entity;
                    changesApplied = true;
                }
                else if (_getTimestamp(cachedEntity).Sequence == _getTimestamp(entity).Sequence
                         && _getTimestamp(cachedEntity).RandomValue != _getTimestamp(entity).RandomValue)
                {
                    InvalidateEntity(_getId(entity));
                }

                _updated.Remove(_getId(entity));
            }

            if (changesApplied) UpdateEntitiesArray();

            return changesApplied;
        }

        private void UpdateEntitiesArray()
        {
            _entities = _entityById.Values.ToArray();
        }

        private T[] GetEntitiesFromEntitiesById(TId[] entityIds)
        {
            // Example: ids [a,b,c] with b not cached gives [a,c]. Null ids return the _entities
            // array itself, which each rebuild replaces with a new array.
            return entityIds != null
                ? entityIds.Select(tk => _entityById.GetValueOrDefault(tk)).Where(t => t != null).ToArray()
                : _entities;
        }

        private void RemoveInvalidatedEntities(KeyValuePair<TId, int>[] invalidatedEntities)
        {
            // Example: the snapshot holds {x:1} and Invalidate(x) during the refresh raises it to
            // 2, so x stays invalidated.
            foreach (var kv in invalidatedEntities)
                if (_invalidated.TryGetValue(kv.Key, out var rev) && kv.Value == rev)
                    _invalidated.Remove(kv.Key);
        }

        private void InvalidateEntity(TId entityId)
        {
            // The counter works as a revision number that RemoveInvalidatedEntities compares with
            // its snapshot.
            if (_invalidated.TryGetValue(entityId, out var count))
                _invalidated[entityId] = count + 1;
            else
                _invalidated.Add(entityId, 1);
        }

        private bool IsCacheCurrent()
        {
            return IsCacheYoung() && _invalidated.Any() == false && _updated.Any() == false && _deleted.Any() == false;
        }

        private bool IsCacheYoung()
        {
            // A stopped stopwatch, meaning nothing has been loaded yet, Invalidate() was called or
            // EnableCacheAsync ran, never counts as young.
            return _age.IsRunning && _age.Elapsed <= _maxAge;
        }

        private readonly object _syncRoot = new();
        private readonly AsyncLock _asyncLock = new();

        private readonly Func<T, TId> _getId;
        private readonly Func<T, RandomSequence> _getTimestamp;
        private readonly Func<IDatabaseConnection, TId[], CancellationToken, Task<Dictionary<TId, RandomSequence>>> _getTimestampsFromDb;
        private readonly Func<IDatabaseConnection, TId[], CancellationToken, Task<T[]>> _getEntitiesFromDb;
        private readonly TimeSpan _maxAge;
        /// <summary>
        /// Static, so each closed generic type computes these profiler names once.
        /// </summary>
        private readonly static string TaskNameGetSingle = $"EntityCache.GetSingle<{typeof(T).Name}>";
        private readonly static string TaskNameGet = $"EntityCache.Get<{typeof(T).Name}>";

        private readonly Stopwatch _age = new();

        private readonly Dictionary<TId, T> _entityById = new();

        private readonly Dictionary<TId, int> _invalidated = new();
        private readonly Dictionary<TId, T> _deleted = new();
        private readonly Dictionary<TId, T> _updated = new();
        /// <summary>
        /// Holds all cached entities, returned for null id requests; it is null until the first
        /// commit.
        /// </summary>
        private T[] _entities;

        private bool _cacheEnabled = true;
    }

    public class EntityCacheDatabaseConnection : IDisposable
    {
        private readonly bool _disposeConnection;

        public IDatabaseConnection Connection { get; }

        /// <summary>
        /// closeWhenComplete decides whether Dispose closes the connection, so a caller can lend a
        /// connection that must stay open.
        /// </summary>
        public EntityCacheDatabaseConnection(IDatabaseConnection connection, bool closeWhenComplete)
        {
            _disposeConnection = closeWhenComplete;
            Connection = connection;
        }

        public void Dispose()
        {
            if (_disposeConnection)
                Connection.Dispose();
        }
    }
}
