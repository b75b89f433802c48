/*
 * Keeps an in-memory copy of non-deleted users, looked up by id through the timestamped cache
 * manager and also by user key and by access token. RefreshCacheIfStaleAsync reloads it from the
 * user database when the list is too old, and UserSaved events keep it current between reloads.
 * Both paths feed OnCacheUpdated, so the two indexes and Observe subscribers see the same changes,
 * and all shared state is touched only under _syncRoot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Caching;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Profiling;

namespace Shared.Storage.Users.Caching
{
    public class UserCache : IDisposable
    {
        readonly IUserDatabase _userDatabase;
        readonly TimestampedValueCacheManager<int, ServerUser> _cacheManager;
        readonly IDisposable _userSavedSubscription;
        readonly Subject<CachedValueUpdated<int, ServerUser>> _cacheUpdatedSubject;
        readonly object _syncRoot = new object();

        /// <summary>
        /// User keys match ignoring case, while access tokens in the index below match exactly.
        /// </summary>
        readonly Dictionary<string, ServerUser> _userByUserKey = new Dictionary<string, ServerUser>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, ServerUser> _userByAccessToken = new Dictionary<string, ServerUser>();

        public ServerUser[] Users => _cacheManager.Values;

        public UserCache(
            IUserDatabase userDatabase,
            IObservable<UserSaved> userSavedObservable)
        {
            _userDatabase = userDatabase;

            _cacheManager = new TimestampedValueCacheManager<int, ServerUser>(
                u => u?.Timestamp,
                u => u.UserId);

            _userSavedSubscription = userSavedObservable.Subscribe(OnUserSaved);
            _cacheUpdatedSubject = new Subject<CachedValueUpdated<int, ServerUser>>();
        }

        public ServerUser Get(int userId)
        {
            lock (_syncRoot)
                return _cacheManager.Get(userId);
        }

        public ServerUser GetByUserKey(string userKey)
        {
            lock (_syncRoot)
                return _userByUserKey.GetValueOrDefault(userKey);
        }

        public ServerUser GetByAccessToken(string accessToken)
        {
            lock (_syncRoot)
                return accessToken != null ? _userByAccessToken.GetValueOrDefault(accessToken) : null;
        }

        public async Task<ServerUser[]> RefreshCacheIfStaleAsync(
            TimeSpan maxAge,
            CancellationToken cancellationToken)
        {
            ServerUser[] cachedBefore;
            // The staleness check and the snapshot are taken under the lock, but the database read
            // runs outside it so lookups are not blocked while it is awaited.
            lock (_syncRoot)
            {
                if (!_cacheManager.IsListStale(maxAge))
                    return Users; // Quick exit

                cachedBefore = Users;
            }

            var fresh = await _userDatabase.GetAsync(
                UserDatabaseQuery.AllNotMarkedAsDeleted,
                cancellationToken);

            lock (_syncRoot)
            {
                // Checked again because another caller may have refreshed while this one awaited;
                // in that case the fetched list is dropped and the current users are returned.
                if (_cacheManager.IsListStale(maxAge))
                {
                    var updated = _cacheManager.UpdateList(
                        cachedBefore,
                        fresh);

                    foreach (var entry in updated)
                        OnCacheUpdated(entry);
                }

                return Users;
            }
        }

        public IObservable<CachedValueUpdated<int, ServerUser>> Observe()
        {
            // Subscribers are notified on the task pool rather than on the thread that holds
            // _syncRoot when OnNext is called.
            return _cacheUpdatedSubject.ObserveOn(Schedulers.TaskPool);
        }

        public void Dispose()
        {
            _userSavedSubscription.Dispose();
        }

        private void OnUserSaved(UserSaved value)
        {
            lock (_syncRoot)
            {
                // A deleted user, or a null user after save as sent by UserDatabase.DeleteAsync,
                // is passed as null so the entry is removed; a null result means nothing changed
                // and raises no event.
                var update = _cacheManager.Update(
                    value.UserId,
                    value.UserAfterSave?.Deleted == true ? null : value.UserAfterSave);

                if (update != null)
                    OnCacheUpdated(update);
            }
        }

        /// <summary>
        /// Finds the old entry by user id with a linear scan because the key may have changed,
        /// removes it, then re-adds the user under its current key unless the update is a removal.
        /// Example: user 7 stored under "a" arriving with key "b" leaves only "b".
        /// </summary>
        void UpdateUserByUserKey(CachedValueUpdated<int, ServerUser> update)
        {
            var userKey = _userByUserKey
                .Where(u => u.Value.UserId == update.Key)
                .Select(u => u.Key)
                .FirstOrDefault();

            if (userKey != null)
                _userByUserKey.Remove(userKey);

            if (update.Value != null)
                _userByUserKey[update.Value.UserKey] = update.Value;
        }

        void UpdateUserByAccessToken(CachedValueUpdated<int, ServerUser> update)
        {
            var token = _userByAccessToken
                .Where(u => u.Value.UserId == update.Key)
                .Select(u => u.Key)
                .FirstOrDefault();

            if (token != null)
                _userByAccessToken.Remove(token);

            // Users without a token stay out of this index.
            if (update.Value?.Token != null)
                _userByAccessToken[update.Value.Token] = update.Value;
        }

        private void OnCacheUpdated(
            CachedValueUpdated<int, ServerUser> update)
        {
            UpdateUserByUserKey(update);
            UpdateUserByAccessToken(update);

            _cacheUpdatedSubject.OnNext(update);
        }
    }
}
