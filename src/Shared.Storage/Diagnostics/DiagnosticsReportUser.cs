/*
 * Builds a read-only diagnostics view of a server user from its id, type, names, deleted and
 * active state, mail error, update time and formatted timestamp, and nothing else from the user.
 * Create returns null for a null user; otherwise the private constructor copies the values.
 */
using System;
using Shared.Storage.Users;

namespace Shared.Storage.Diagnostics
{
    /// <summary>A user without any of its secrets.</summary>
    public class DiagnosticsReportUser
    {
        private DiagnosticsReportUser(ServerUser user)
        {
            UserId = user.UserId;
            UserType = user.UserType;
            Username = user.Username;
            Name = user.Name;
            Deleted = user.Deleted;
            ActiveStatus = user.ActiveStatus;
            MailError = user.MailError;
            UpdatedUtcTime = user.UpdatedUtcTime;
            // A user with no timestamp gets a null Timestamp string; otherwise the stored string
            // is the result of the timestamp's Format.
            Timestamp = user.Timestamp?.Format();
        }

        public static DiagnosticsReportUser Create(ServerUser user)
        {
            return user == null ? null : new(user);
        }

        public int UserId { get; }
        public string UserType { get; }
        public string Username { get; }
        public string Name { get; }
        public bool Deleted { get; }
        public int? ActiveStatus { get; }
        public string MailError { get; }
        public DateTime UpdatedUtcTime { get; }
        public string Timestamp { get; }
    }
}
