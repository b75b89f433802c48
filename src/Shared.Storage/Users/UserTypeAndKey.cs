/*
 * Holds a user type and key that are never null, and turns them into and from one slash-joined
 * string.
 */
using System;
using Oblatix.ManicTime.Shared.Helpers;

namespace Shared.Storage.Users
{
    public class UserTypeAndKey
    {
        public string UserType { get; }
        public string UserKey { get; }

        public UserTypeAndKey(string userType, string userKey)
        {
            if (userType == null)
                throw new ArgumentNullException(nameof(userType));

            if (userKey == null)
                throw new ArgumentNullException(nameof(userKey));

            UserType = userType;
            UserKey = userKey;
        }

        public static UserTypeAndKey Parse(string value)
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));

            // Splits the value at the slash with SplitFirst, and the constructor then rejects
            // either part if it is null.
            var parts = value.SplitFirst("/");
            return new UserTypeAndKey(
                userType: parts.Item1,
                userKey: parts.Item2);
        }

        public string Format() => Format(UserType, UserKey);

        public static string Format(string userType, string userKey)
        {
            // For example, type "a" and key "b" give "a/b", and null arguments join as empty text.
            return userType + "/" + userKey;
        }
    }
}
