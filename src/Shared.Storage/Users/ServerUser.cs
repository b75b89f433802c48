/*
 * Immutable record of a stored user: every change method builds a new instance copying all other
 * fields, so callers must save the returned object. CreateNew makes an unsaved user with id 0 and
 * a null Timestamp, which UserDatabase.SaveAsync treats as a create, while the other methods keep
 * the id and Timestamp so saving their results is an update. Only CreateNew, Update and Delete
 * stamp UpdatedUtcTime with the current time; the rest keep the existing value.
 */
using System;
using Oblatix.ManicTime.Shared.Helpers;

namespace Shared.Storage.Users
{
    public class ServerUser
    {
        public int UserId { get; }
        public string UserType { get; }
        public string UserKey { get; }
        public string Username { get; }
        public string Name { get; }
        public bool Deleted { get; }
        public string LockSecret { get; }
        public string PasswordResetSecret { get; }
        public DateTime? PasswordResetDate { get; }
        public string Password { get; }
        public string Token { get; }
        public string CookieSecret { get; }
        public DateTime UpdatedUtcTime { get; }
        /// <summary>
        /// Null until the user has been stored; UserDatabase rebuilds it from the document
        /// metadata.
        /// </summary>
        public RandomSequence Timestamp { get; }
        public int? ActiveStatus { get; }
        public string MailError { get; }

        /// <summary>
        /// Falls back from Name to the username without its domain prefix when Name is null or
        /// empty.
        /// </summary>
        public string DisplayName
        {
            get
            {
                if (!string.IsNullOrEmpty(Name))
                    return Name;
                return RemoveDomain(Username);
            }
        }

        /// <summary>
        /// Takes every field as given with no checks; UserDatabase uses it to rebuild users from
        /// stored documents.
        /// </summary>
        public ServerUser(int userId, string userType, string userKey, string username, string name, bool deleted, string password, string token, string cookieSecret,
             string lockSecret, string passwordResetSecret, DateTime? passwordResetDate, int? activeStatus, string mailError, DateTime updatedUtcTime, RandomSequence timestamp)
        {
            UserId = userId;
            UserType = userType;
            UserKey = userKey;
            Username = username;
            Name = name;
            Deleted = deleted;
            Password = password;
            LockSecret = lockSecret;
            UpdatedUtcTime = updatedUtcTime;
            Timestamp = timestamp;
            Token = token;
            CookieSecret = cookieSecret;
            PasswordResetSecret = passwordResetSecret;
            PasswordResetDate = passwordResetDate;
            ActiveStatus = activeStatus;
            MailError = mailError;
        }

        /// <summary>
        /// Starts not deleted and with no reset secret or date; the id and timestamp of the saved
        /// copy come from the document metadata that UserDatabase maps back.
        /// </summary>
        public static ServerUser CreateNew(
            string userType, 
            string userKey, 
            string username, 
            string name, 
            string password = null, 
            string token = null, 
            string cookieSecret = null,
            string lockSecret = null,
            int? activeStatus = null,
            string mailError = null)
        {
            return new ServerUser(
                0,
                userType,
                userKey, 
                username,
                name,
                false, 
                password,
                token, 
                cookieSecret,
                lockSecret,
                null,
                null,
                activeStatus,
                mailError,
                DateTime.UtcNow, 
                null);
        }

        /// <summary>
        /// Changes only username and name and stamps UpdatedUtcTime with the current UTC time.
        /// </summary>
        public ServerUser Update(
            string username, 
            string name)
        {
            return new ServerUser(
                UserId,
                UserType,
                UserKey, 
                username,
                name,
                Deleted,
                Password, 
                Token,
                CookieSecret,
                LockSecret,
                PasswordResetSecret,
                PasswordResetDate,
                ActiveStatus,
                MailError,
                DateTime.UtcNow,
                Timestamp);
        }

        /// <summary>
        /// Replaces the credentials, clears the lock secret and mail error and sets ActiveStatus to
        /// 0, keeping any pending password reset.
        /// </summary>
        public ServerUser Unlock(string password, string token, string cookieSecret)
        {
            return new ServerUser(
                UserId,
                UserType,
                UserKey, 
                Username,
                Name,
                Deleted,
                password,
                token,
                cookieSecret,
                null,
                PasswordResetSecret, 
                PasswordResetDate,
                0,
                null,
                UpdatedUtcTime,
                Timestamp);
        }

        /// <summary>
        /// Stores the lock secret, sets ActiveStatus to 2 and clears the mail error; credentials
        /// are left as they are.
        /// </summary>
        public ServerUser Lock(string lockSecret)
        {
            return new ServerUser(
                UserId,
                UserType,
                UserKey, 
                Username,
                Name,
                Deleted,
                Password,
                Token,
                CookieSecret,
                lockSecret,
                PasswordResetSecret, 
                PasswordResetDate,
                2,
                null,
                UpdatedUtcTime,
                Timestamp);
        }

        /// <summary>
        /// Records a reset secret and date; RemoveResetPassword clears both again, and
        /// ResetPassword clears them when new credentials are set.
        /// </summary>
        public ServerUser ForgetPassword(
            string passwordResetSecret,
            DateTime passwordResetDate
            )
        {
            return new ServerUser(
                UserId,
                UserType,
                UserKey,
                Username,
                Name,
                Deleted,
                Password,
                Token,
                CookieSecret,
                LockSecret,
                passwordResetSecret,
                passwordResetDate,
                ActiveStatus,
                MailError,
                UpdatedUtcTime,
                Timestamp);
        }

        public ServerUser RemoveResetPassword()
        {
            return new ServerUser(
                UserId,
                UserType,
                UserKey,
                Username,
                Name,
                Deleted,
                Password,
                Token,
                CookieSecret,
                LockSecret,
                null,
                null,
                ActiveStatus,
                MailError,
                UpdatedUtcTime,
                Timestamp);
        }

        /// <summary>
        /// Sets new credentials and clears the reset secret and date but, unlike ResetPasswordHard,
        /// keeps LockSecret and ActiveStatus.
        /// </summary>
        public ServerUser ResetPassword(string password, string token, string cookieSecret)
        {
            return new ServerUser(
                UserId,
                UserType,
                UserKey,
                Username,
                Name,
                Deleted,
                password,
                token,
                cookieSecret,
                LockSecret,
                null,
                null,
                ActiveStatus,
                MailError,
                UpdatedUtcTime,
                Timestamp);
        }

        /// <summary>
        /// Like ResetPassword, but also clears the lock secret and sets ActiveStatus to 0 as Unlock
        /// does; the mail error is kept.
        /// </summary>
        public ServerUser ResetPasswordHard(string password, string token, string cookieSecret)
        {
            return new ServerUser(
                UserId,
                UserType,
                UserKey,
                Username,
                Name,
                Deleted,
                password,
                token,
                cookieSecret,                
                null,
                null,
                null,
                0,
                MailError,
                UpdatedUtcTime,
                Timestamp);
        }

        /// <summary>
        /// Only the mail error changes; UpdatedUtcTime is kept, as for the other credential and
        /// status changes.
        /// </summary>
        public ServerUser SetMailError(string mailError)
        {
            return new ServerUser(
                UserId,
                UserType,
                UserKey,
                Username,
                Name,
                Deleted,
                Password,
                Token,
                CookieSecret,
                LockSecret,
                PasswordResetSecret,
                PasswordResetDate,
                ActiveStatus,
                mailError,
                UpdatedUtcTime,
                Timestamp);
        }

        /// <summary>
        /// Returns the second part from SplitFirst when it is non-empty, otherwise the first part;
        /// for example a split into "DOMAIN" and "user1" yields "user1".
        /// </summary>
        string RemoveDomain(string username)
        {
            var parts = username.SplitFirst("\\");
            return parts.Item2 != "" ? parts.Item2 : parts.Item1;
        }

        /// <summary>
        /// Marks the user deleted and replaces UserKey with a new GUID string, so the record no
        /// longer carries its old key and lookups by that type and key, which match on UserType and
        /// UserKey, stop finding it; on an already deleted user the same instance is returned
        /// unchanged.
        /// </summary>
        public ServerUser Delete()
        {
            return Deleted==false ? new ServerUser(
                UserId,
                UserType,
                Guid.NewGuid().ToString(),
                Username,
                Name,
                true,
                Password,
                Token,
                CookieSecret,
                LockSecret,
                PasswordResetSecret,
                PasswordResetDate,
                ActiveStatus,
                MailError,
                DateTime.UtcNow,
                Timestamp):this;
        }
     }
}
