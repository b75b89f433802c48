/*
 * Builds a UserClaims from a claims set, taking the username from an email claim, the display name
 * from "name" and the user id from "sub".
 */
using System;
using System.Collections.Generic;
using System.Security.Claims;

namespace Shared.Storage.Users
{
    public class UserClaims
    {
        public string UserId { get; }
        public string Username { get; }
        public string DisplayName { get; }

        public UserClaims(
            string username,
            string displayName,
            string userId)
        {
            Username = username;
            DisplayName = displayName;
            UserId = userId;
        }

        public static UserClaims Create(IEnumerable<Claim> claims)
        {
            string userId = null;
            string username = null;
            string displayName = null;

            // Later claims of the same type overwrite earlier ones until all three values are
            // found, then the scan stops.
            foreach (var claim in claims)
            {
                // Both the standard email claim type URI and the short "email" type are accepted.
                if (claim.Type == ClaimTypes.Email || claim.Type == "email")
                    username = claim.Value;
                else if (claim.Type == "name")
                    displayName = claim.Value;
                else if (claim.Type == "sub")
                    userId = claim.Value;

                if (username != null && displayName != null && userId != null)
                    break;
            }

            // Username and user id are required and throw when absent; a missing display name
            // stays null.
            if (username == null)
                throw new InvalidOperationException("Username not found in claims.");

            if (userId == null)
                throw new InvalidOperationException("UserId not found in claims.");

            return new UserClaims(username, displayName, userId);
        }
    }
}
