/*
 * Test user source whose details come from values given at creation instead of a lookup;
 * GetUserDetailsAsync ignores its timeout and token and returns the display name at once.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Users
{
    public class TestUser : IUserSource
    {
        private readonly string _displayName;

        public string UserType { get; }
        public string UserKey { get; }
        public string Username { get; }

        private TestUser(string userKey, string username, string displayName, string userType)
        {
            Username = username;
            _displayName = displayName;
            UserKey = userKey;
            UserType = userType;
        }

        public Task<UserDetails> GetUserDetailsAsync(System.TimeSpan timeout, CancellationToken cancellationToken)
        {
            return Task.FromResult(new UserDetails(
                name: _displayName));
        }

        /// <summary>
        /// Uses the username as the user key as well.
        /// </summary>
        public static TestUser Create(
            string username, string displayName)
        {
            return new TestUser(username, username, displayName, "Test");
        }

        /// <summary>
        /// Reads a comma-separated user key, username, display name and user type, each trimmed;
        /// missing parts become null and the type defaults to "Test". Example: "k1, user1, Test
        /// User" gives type "Test". Null or empty input gives null.
        /// </summary>
        public static TestUser CreateFromWebRequestHeaderValue(string headerValue)
        {
            if (string.IsNullOrEmpty(headerValue))
                return null;

            var parts = headerValue
                .Split(',')
                .Select(v => v.Trim())
                .ToArray();

            return new TestUser(
                userKey: parts.Length > 0 ? parts[0] : null,
                username: parts.Length > 1 ? parts[1] : null,
                displayName: parts.Length > 2 ? parts[2] : null,
                userType: parts.Length > 3 ? parts[3] : "Test");
        }
    }
}
