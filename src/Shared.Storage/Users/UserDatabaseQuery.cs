/*
 * Immutable query for UserDatabase.GetAsync: start from AllNotMarkedAsDeleted or
 * AllMarkedAsDeleted and narrow it with the With methods, each returning a new query.
 */
using System.Linq;

namespace Shared.Storage.Users
{
    public class UserDatabaseQuery
    {
        public int[] UserIds { get; }
        public UserTypeAndKey UserTypeAndKey { get; }
        public bool MarkedAsDeleted { get; }

        public static UserDatabaseQuery AllNotMarkedAsDeleted = new UserDatabaseQuery(null, null, false);
        public static UserDatabaseQuery AllMarkedAsDeleted = new UserDatabaseQuery(null, null, true);

        private UserDatabaseQuery(int[] userIds, UserTypeAndKey userTypeAndKey, bool markedAsDeleted)
        {
            UserIds = userIds;
            UserTypeAndKey = userTypeAndKey;
            MarkedAsDeleted = markedAsDeleted;
        }

        /// <summary>
        /// Removes duplicate ids, so (3, 3, 5) becomes [3, 5]; a null array leaves the query
        /// without an id filter, while an empty one matches no user.
        /// </summary>
        public UserDatabaseQuery WithUserIds(params int[] userIds)
        {
            return new UserDatabaseQuery(
                userIds?.Distinct().ToArray(),
                UserTypeAndKey,
                MarkedAsDeleted);
        }

        public UserDatabaseQuery WithUserTypeAndKey(string userType, string userKey)
        {
            return WithUserTypeAndKey(new UserTypeAndKey(userType, userKey));
        }

        /// <summary>
        /// Replaces any earlier type and key filter.
        /// </summary>
        public UserDatabaseQuery WithUserTypeAndKey(UserTypeAndKey userTypeAndKey)
        {
            return new UserDatabaseQuery(
                UserIds,
                userTypeAndKey,
                MarkedAsDeleted);
        }
    }
}
