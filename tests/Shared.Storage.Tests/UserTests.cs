/*
 * Tests user storage. UserDatabase saves, queries, marks deleted and deletes ServerUser rows,
 * UserCache follows each change and publishes the user id, and user keys are unique. Other cases
 * cover refreshing a stale cache and filling the cache on start. It also checks ServerUser's
 * lifecycle methods, and parsing of user keys, claims, test-user headers and tag shortcuts. Extra
 * StorageServices on the same fixture database write users outside the cache under test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Databases.Sql;
using Shared.Storage.Host;
using Shared.Storage.Users;
using Xunit;

namespace Shared.Storage.Tests
{
    public class UserTests : IClassFixture<DatabaseFixture>
    {
        private static readonly CancellationToken None = CancellationToken.None;
        private readonly DatabaseFixture _fixture;
        private readonly StorageServices _storage;

        public UserTests(DatabaseFixture fixture)
        {
            _fixture = fixture;
            _storage = fixture.CreateStorage();
        }

        [Fact]
        public async Task UsersAreQueriedSavedAndDeletedThroughTheCache()
        {
            await _storage.StartAsync(None);
            var users = _storage.UserDatabase;
            // The cache is filled before subscribing, so cacheUpdates holds only notifications for
            // the saves below.
            await _storage.UserCache.RefreshCacheIfStaleAsync(TimeSpan.FromHours(1), None);
            var cacheUpdates = new List<int>();
            // The list is written and read under a lock on itself.
            using var subscription = _storage.UserCache.Observe().Subscribe(u => { lock (cacheUpdates) cacheUpdates.Add(u.Key); });

            var ann = await users.SaveAsync(ServerUser.CreateNew("Test", "ann", "DOMAIN\\ann", null, token: "t1"), None);
            var bob = await users.SaveAsync(ServerUser.CreateNew("Test", "bob", "bob", "Bob"), None);
            ann = await users.SaveAsync(ann.Update("DOMAIN\\ann", "Ann"), None);
            Assert.Equal(new[] { "Ann" }, (await users.GetAsync(UserDatabaseQuery.AllNotMarkedAsDeleted.WithUserTypeAndKey("Test", "ann"), None)).Select(u => u.DisplayName));
            // Id 999 matches no user and is skipped. An empty id list returns no users rather than
            // all of them.
            Assert.Equal(new[] { bob.UserId }, (await users.GetAsync(UserDatabaseQuery.AllNotMarkedAsDeleted.WithUserIds(bob.UserId, 999), None)).Select(u => u.UserId));
            Assert.Empty(await users.GetAsync(UserDatabaseQuery.AllNotMarkedAsDeleted.WithUserIds(), None));
            // Lookup by user key ignores case, and the token given at creation finds its user.
            Assert.Equal("Ann", _storage.UserCache.GetByUserKey("ANN").Name);
            Assert.Equal(ann.UserId, _storage.UserCache.GetByAccessToken("t1").UserId);

            // Delete marks the user rather than removing the row. It is listed by
            // AllMarkedAsDeleted and leaves the cache, and updating the marked copy throws. Since
            // deleting changes the key, a new user can take the same key.
            var deleted = await users.SaveAsync(bob.Delete(), None);
            Assert.Equal(new[] { bob.UserId }, (await users.GetAsync(UserDatabaseQuery.AllMarkedAsDeleted, None)).Select(u => u.UserId));
            Assert.Null(_storage.UserCache.Get(bob.UserId));
            await Assert.ThrowsAsync<InvalidOperationException>(() => users.SaveAsync(deleted.Update("bob", "Bob"), None));
            await users.SaveAsync(ServerUser.CreateNew("Test", "bob", "bob", "Bob again"), None);

            // After DeleteAsync, the user's token no longer resolves.
            await users.DeleteAsync(ann.UserId, None);
            Assert.Null(_storage.UserCache.GetByAccessToken("t1"));
            Assert.Empty(await users.GetAsync(UserDatabaseQuery.AllNotMarkedAsDeleted.WithUserIds(ann.UserId), None));
            await Task.Delay(100);
            // After a short wait for notifications, the first four ids follow the saves: each user
            // created, then the rename and the delete mark.
            lock (cacheUpdates) Assert.Equal(new[] { ann.UserId, bob.UserId, ann.UserId, bob.UserId }, cacheUpdates.Take(4));
            await _storage.StopAsync(None);
        }

        [Fact]
        public async Task UserKeysAreUnique()
        {
            await _storage.UserDatabase.SaveAsync(ServerUser.CreateNew("Test", "same", "same", null), None);
            // Same type and key with another username: the provider classifies the error as a
            // constraint violation.
            var e = await Assert.ThrowsAnyAsync<Exception>(() => _storage.UserDatabase.SaveAsync(ServerUser.CreateNew("Test", "same", "other", null), None));
            Assert.Equal(SqlDatabaseExceptionType.Constraint, _fixture.DatabaseProvider.GetExceptionType(e));
        }

        [Fact]
        public async Task StaleCacheIsRefreshedFromTheDatabase()
        {
            var other = _fixture.CreateStorage().UserDatabase;
            var cache = _storage.UserCache;
            await cache.RefreshCacheIfStaleAsync(TimeSpan.FromHours(1), None);
            // With the document cache off, a user saved by the other instance is missing under a
            // one-hour limit and present under a zero limit.
            await _storage.DocumentDatabaseFactory.EnableCacheAsync(false, None);
            var carl = await other.SaveAsync(ServerUser.CreateNew("Test", "carl", "carl", null), None);
            Assert.DoesNotContain(carl.UserId, (await cache.RefreshCacheIfStaleAsync(TimeSpan.FromHours(1), None)).Select(u => u.UserId));
            Assert.Contains(carl.UserId, (await cache.RefreshCacheIfStaleAsync(TimeSpan.Zero, None)).Select(u => u.UserId));
            Assert.Equal(carl.UserId, cache.GetByUserKey("carl").UserId);
        }

        [Fact]
        public async Task ServiceFillsTheCacheOnceStarted()
        {
            // Saved before start, so only the start-up fill can cache it. Polls up to 100 times at
            // 50 ms.
            var eve = await _fixture.CreateStorage().UserDatabase.SaveAsync(ServerUser.CreateNew("Test", "eve", "eve", null), None);
            await _storage.StartAsync(None);
            for (var i = 0; i < 100 && _storage.UserCache.Get(eve.UserId) == null; i++)
                await Task.Delay(50);
            Assert.Equal("eve", _storage.UserCache.Get(eve.UserId)?.UserKey);
            await _storage.StopAsync(None);
        }

        [Fact]
        public void LifecycleChangesKeepTheRestOfTheUser()
        {
            var user = ServerUser.CreateNew("Test", "key", "DOMAIN\\dan", null, "password", "token", "cookie");
            // With a null display name, the username minus its domain is shown.
            Assert.Equal("dan", user.DisplayName);

            // Lock sets ActiveStatus 2 and the secret and keeps the password. Unlock returns
            // status 0, clears the lock secret and mail error, and sets the new password.
            var locked = user.Lock("lock");
            Assert.Equal((2, "lock", "password"), (locked.ActiveStatus, locked.LockSecret, locked.Password));
            var unlocked = locked.SetMailError("bounced").Unlock("new", "token2", "cookie2");
            Assert.Equal((0, null, null, "new"), (unlocked.ActiveStatus, unlocked.LockSecret, unlocked.MailError, unlocked.Password));

            // ForgetPassword adds a reset secret and keeps the password. ResetPassword clears the
            // secret and date, and ResetPasswordHard also unlocks a locked user.
            var forgotten = unlocked.ForgetPassword("reset", new DateTime(2026, 1, 1));
            Assert.Equal(("reset", "new"), (forgotten.PasswordResetSecret, forgotten.Password));
            var reset = forgotten.ResetPassword("newer", "t", "c");
            Assert.Equal((null, null, "newer"), (reset.PasswordResetSecret, reset.PasswordResetDate, reset.Password));
            Assert.Null(forgotten.RemoveResetPassword().PasswordResetSecret);
            var hard = locked.ResetPasswordHard("hard", "t", "c");
            Assert.Equal((0, null), (hard.ActiveStatus, hard.LockSecret));

            // Delete changes the key, and deleting twice returns the same instance.
            var deleted = user.Delete();
            Assert.True(deleted.Deleted);
            Assert.NotEqual("key", deleted.UserKey);
            Assert.Same(deleted, deleted.Delete());
        }

        [Fact]
        public async Task IdentitiesAreReadFromKeysClaimsAndHeaders()
        {
            // Only the first slash splits type from key, so the key keeps its own slash.
            var key = UserTypeAndKey.Parse("Test/a/b");
            Assert.Equal(("Test", "a/b", "Test/a/b"), (key.UserType, key.UserKey, key.Format()));

            // sub, email and name claims fill UserId, Username and DisplayName. A sub claim alone
            // throws.
            var claims = UserClaims.Create(new[] { new Claim("sub", "42"), new Claim(ClaimTypes.Email, "e@x"), new Claim("name", "E") });
            Assert.Equal(("42", "e@x", "E"), (claims.UserId, claims.Username, claims.DisplayName));
            Assert.Throws<InvalidOperationException>(() => UserClaims.Create(new[] { new Claim("sub", "42") }));

            // The header is split on commas and trimmed into key, username and name, with type
            // Test. An empty header gives null.
            var testUser = TestUser.CreateFromWebRequestHeaderValue("k, user , Name");
            Assert.Equal(("k", "user", "Test"), (testUser.UserKey, testUser.Username, testUser.UserType));
            Assert.Equal("Name", (await testUser.GetUserDetailsAsync(TimeSpan.Zero, None)).Name);
            Assert.Null(TestUser.CreateFromWebRequestHeaderValue(""));

            // :billable becomes isBillable and is left out of the display name, which joins the
            // other tags with ', '. Converting back puts :billable last, and a shortcut with no
            // tags has a null display name.
            var shortcut = TagShortcut.ToTagKeyShortcut(new TagShortcut { Tags = new[] { "a", ":billable", "b" }, Key = '1' });
            Assert.Equal(("a, b", true), (shortcut.DisplayName, shortcut.isBillable));
            Assert.Equal(new[] { "a", "b", ":billable" }, TagShortcut.FromTagKeyShortcut(shortcut).Tags);
            Assert.Null(TagShortcut.ToTagKeyShortcut(TagShortcut.FromTagKeyShortcut(new TagKeyShortcut { Key = '2' })).DisplayName);
        }
    }
}
