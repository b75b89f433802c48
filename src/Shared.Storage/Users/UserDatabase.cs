/*
 * Stores users as "User" documents in a caching document database keyed by user id and by a key
 * computed from user type and user key. Type and key are not serialized; SetUpdateDocumentMetadata
 * rebuilds the user with them parsed from the document key and with id, timestamp and update time
 * taken from the metadata. Saves and deletes are serialized per user id with a keyed async lock,
 * and each one is published as a UserSaved event after the lock is released, the kind of stream
 * UserCache listens to.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.DocumentDb;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Profiling;

namespace Shared.Storage.Users
{
    public class UserDatabase : IUserDatabase
    {
        readonly DocumentDatabaseWithCaching<ServerUser, int, ServerUser> _documentDatabase;
        readonly IObserver<UserSaved> _userSavedObserver;

        readonly AsyncLockWithKey _updateLock = new AsyncLockWithKey(true);

        public UserDatabase(
            DocumentDatabaseWithCachingFactory documentDatabaseFactory,
            IObserver<UserSaved> userSavedObserver)
        {
            _userSavedObserver = userSavedObserver;

            // The computed timestamp pair formats the current Timestamp and derives a new one by
            // parsing a stored value and advancing it with Next.
            var documentConfiguration = DocumentConfiguration
                .Create<ServerUser>()
                .SetDocumentType("User")
                .SetId(u => u.UserId, autoIncrement: false)
                
                .SetComputedKey(u => UserTypeAndKey.Format(u.UserType, u.UserKey))
                .SetComputedTimestamp(u => u.Timestamp?.Format(), t => RandomSequence.Parse(t).Next().Format())

                .SetUpdatedUtcTime(u => u.UpdatedUtcTime, autoInitialize: false)

                .SetUpdateDocumentMetadata((u, dm) =>
                {
                    // Rebuilds the user from the document body plus metadata, which restores the
                    // type and key that are excluded from serialization.
                    var userTypeAndKey = UserTypeAndKey.Parse(dm.Key);
                    return new ServerUser(
                        userId: Convert.ToInt32(dm.Id),
                        userType: userTypeAndKey.UserType,
                        userKey: userTypeAndKey.UserKey,
                        username: u.Username,
                        name: u.Name,
                        deleted: u.Deleted,
                        password: u.Password, 
                        token: u.Token,
                        cookieSecret: u.CookieSecret,
                        lockSecret: u.LockSecret,
                        passwordResetSecret: u.PasswordResetSecret,
                        passwordResetDate: u.PasswordResetDate,
                        activeStatus: u.ActiveStatus,
                        mailError: u.MailError,
                        updatedUtcTime: dm.UpdatedUtcTime,
                        timestamp: RandomSequence.Parse(dm.Timestamp));
                })

                .DoNotSerialize(u => u.UserType)
                .DoNotSerialize(u => u.UserKey)
                .DoNotSerialize(u => u.DisplayName);

            // Entities and documents are both ServerUser, so the create functions are identity
            // mappings; ids are converted between int and string.
            _documentDatabase = 
                documentDatabaseFactory.Create(
                    DocumentDatabaseWithCachingConfiguration.Create(
                        documentConfiguration: documentConfiguration,
                        createEntity: (ServerUser d) => d,
                        createEntityId: Convert.ToInt32,
                        createDocument: (ServerUser e) => e,
                        createDocumentId: Convert.ToString,
                        getEntityId: (ServerUser e) => e.UserId,
                        getEntityTimestamp: (ServerUser e) => e.Timestamp,
                        getEntityUpdatedUtcTime: (ServerUser e) => e.UpdatedUtcTime,
                        maxCacheAge: TimeSpan.FromMinutes(5)));
        }

        public async Task<ServerUser[]> GetAsync(
            UserDatabaseQuery query, CancellationToken cancellationToken)
        {
            // An empty id list means no user can match, so the database is not queried; a null
            // list means no id filter.
            if (query.UserIds?.Length == 0)
                return new ServerUser[0]; // Return quickly

            using (Profiler.Task("UserDatabase.Get"))
            {
                // A null id list compares as false here and loads all users; up to 100 ids are
                // fetched by id, and more than 100 load all users and are filtered with a hash
                // set, e.g. 250 ids take the second path.
                IEnumerable<ServerUser> users = query.UserIds?.Length <= 100 ?
                    await _documentDatabase.GetAsync(query.UserIds, cancellationToken).ConfigureAwait(false) :
                    await _documentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);

                if (query.UserIds?.Length > 100)
                {
                    var userIds = query.UserIds.ToHashSet();
                    users = users.Where(u => userIds.Contains(u.UserId));
                }

                if (query.UserTypeAndKey != null)
                    users = users.Where(u =>
                        u.UserType == query.UserTypeAndKey.UserType &&
                        u.UserKey == query.UserTypeAndKey.UserKey);

                // Always filters by the deleted flag, so a query returns either live or deleted
                // users, never both.
                return users
                    .Where(u => u.Deleted == query.MarkedAsDeleted)
                    .ToArray();
            }
        }

        public async Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserDatabase.Save"))
            {
                ServerUser userBefore;
                ServerUser userAfter;
                using (await _updateLock.LockAsync(user.UserId.ToString(), cancellationToken).ConfigureAwait(false))
                {
                    // A null Timestamp means the user has never been stored, so it is created; a
                    // user already marked deleted cannot be created.
                    if (user.Timestamp == null)
                    {
                        if (user.Deleted)
                            throw new InvalidOperationException("Cannot create user marked as deleted.");

                        userBefore = null;
                        userAfter = await _documentDatabase.CreateAsync(user, cancellationToken).ConfigureAwait(false);
                    }
                    else
                    {
                        // Updates are refused once the stored copy is marked deleted, so after a
                        // deleted user has been saved no further change is accepted.
                        userBefore = await _documentDatabase.GetSingleAsync(user.UserId, cancellationToken).ConfigureAwait(false);
                        if (userBefore?.Deleted == true)
                            throw new InvalidOperationException("User is marked as deleted.");

                        userAfter = await _documentDatabase.UpdateAsync(user, cancellationToken).ConfigureAwait(false);
                    }
                }

                // Published outside the lock; on create userBeforeSave is null.
                _userSavedObserver.OnNext(new UserSaved(
                    userBeforeSave: userBefore,
                    userAfterSave: userAfter));

                return userAfter;
            }
        }

        public async Task DeleteAsync(
            int userId, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserDatabase.Delete"))
            {
                ServerUser user;
                using (await _updateLock.LockAsync(userId.ToString(), cancellationToken).ConfigureAwait(false))
                {
                    user = await _documentDatabase
                        .GetSingleAsync(userId, cancellationToken)
                        .ConfigureAwait(false);

                    // A missing user is reported as a concurrency error rather than ignored.
                    if (user == null)
                        throw new DBConcurrencyException($"User {userId} not found.");

                    await _documentDatabase.DeleteAsync(user, cancellationToken)
                        .ConfigureAwait(false);
                }

                // A null userAfterSave signals removal, which UserCache handles by dropping the
                // entry.
                _userSavedObserver.OnNext(new UserSaved(
                    userBeforeSave: user,
                    userAfterSave: null));
            }
        }
    }
}
