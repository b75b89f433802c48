/*
 * Keeps an in-memory copy of the stored user report, its timestamp and its users by id, and
 * compares that copy with the user cache on each UpdateAsync. The copy is reloaded from the
 * database when it has no timestamp or is over a minute old, which picks up changes made
 * elsewhere. Only the differences are written; after a write the copy is rebuilt from the current
 * users. On failure the copy is emptied so that the next call starts again from the database.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Profiling;
using Shared.Storage.Users;
using Shared.Storage.Users.Caching;

namespace Shared.Storage.Reporting.UserReporting
{
    /// <summary>Brings the user report in line with the users of the user cache.</summary>
    public class UserReportUpdater
    {
        private readonly IUserReportDatabase _userReportDatabase;
        private readonly UserCache _userCache;
        /// <summary>
        /// Null means no stored report is known; the next UpdateAsync then reads the timestamp from
        /// the database.
        /// </summary>
        private RandomSequence _reportTimestamp;
        /// <summary>
        /// Users of the stored report by UserId, as last read or written.
        /// </summary>
        private Dictionary<int, ReportUser> _reportUserCache;
        /// <summary>
        /// Time since the last reload; each reload restarts it.
        /// </summary>
        private readonly Stopwatch _reportRefreshStopwatch;

        public UserReportUpdater(
            IUserReportDatabase userReportDatabase,
            UserCache userCache)
        {
            _userReportDatabase = userReportDatabase;
            _userCache = userCache;
            _reportUserCache = new Dictionary<int, ReportUser>();
            _reportRefreshStopwatch = Stopwatch.StartNew();
        }

        public async Task UpdateAsync(CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserReportUpdater.Update"))
            {
                // Taken once, so every comparison below sees the same set of users.
                var currentUsers = _userCache.Users;
                // Example: a copy reloaded 90 seconds ago is reloaded first, while one reloaded 30
                // seconds ago is used as it is.
                if (_reportTimestamp == null || _reportRefreshStopwatch.Elapsed > TimeSpan.FromMinutes(1))
                {
                    await RefreshReportTimestampFromDbAsync(cancellationToken).ConfigureAwait(false);
                }

                // Nothing is written only when a report is stored, the counts match and every
                // user's timestamp equals the stored one; a user missing from the copy compares
                // against null and so counts as changed.
                if (_reportTimestamp != null && currentUsers.Length == _reportUserCache.Count && currentUsers.All(u => Equals(u.Timestamp, _reportUserCache.GetValueOrDefault(u.UserId)?.Timestamp)))
                {
                    return;
                }

                // Users not in the stored report are inserted.
                var createUsers = currentUsers.Where(u => !_reportUserCache.ContainsKey(u.UserId)).Select(CreateReportUser).ToArray();
                // Stored users whose timestamp differs are rewritten in full.
                var updateUsers = currentUsers.Select(u => new { User = u, ReportUser = _reportUserCache.GetValueOrDefault(u.UserId) })
                    .Where(x => x.ReportUser != null && !Equals(x.ReportUser.Timestamp, x.User.Timestamp)).Select(x => CreateReportUser(x.User))
                    .ToArray();
                // Stored ids no longer among the current users are deleted. Example: stored users
                // 1, 2 and 3 and current users 2, 3 and 4, with 3 changed, give create 4, update 3
                // and delete 1.
                var deleteUsers = _reportUserCache.Values.Where(u1 => currentUsers.All(u2 => u2.UserId != u1.UserId)).Select(u => u.UserId).ToArray();

                // With no stored report the timestamp is null and every current user is created.
                var update = new UserReportUpdate(
                    _reportTimestamp,
                    createUsers,
                    updateUsers,
                    deleteUsers);

                try
                {
                    _reportTimestamp = await _userReportDatabase.UpdateReportAsync(update, cancellationToken).ConfigureAwait(false);
                    // Rebuilt from the current users rather than patched, so the copy matches what
                    // was just written.
                    _reportUserCache = currentUsers.Select(CreateReportUser).ToDictionary(u => u.UserId);
                }
                catch (Exception)
                {
                    // Emptying the copy makes the next call reload it from the database before
                    // comparing again.
                    _reportTimestamp = null;
                    _reportUserCache = new Dictionary<int, ReportUser>();

                    throw;
                }
            }
        }

        public async Task DeleteAsync(CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserReportUpdater.Delete"))
            {
                // Read from the database rather than the copy, so the report is found and deleted
                // even if this instance never loaded it.
                var timestamp = await _userReportDatabase.GetReportTimestampAsync(cancellationToken).ConfigureAwait(false);
                if (timestamp == null)
                {
                    return;
                }

                await _userReportDatabase.DeleteReportAsync(timestamp, cancellationToken).ConfigureAwait(false);
                _reportTimestamp = null;
                _reportUserCache = new Dictionary<int, ReportUser>();
            }
        }

        public void ClearCache()
        {
            // Only the timestamp is cleared; the user copy stays until a reload replaces it.
            _reportTimestamp = null;
        }

        private async Task RefreshReportTimestampFromDbAsync(CancellationToken cancellationToken)
        {
            var dbTimestamp = await _userReportDatabase.GetReportTimestampAsync(cancellationToken).ConfigureAwait(false);
            // Users are read again only when the stored timestamp differs from the known one; an
            // unchanged timestamp keeps the copy.
            if (!Equals(dbTimestamp, _reportTimestamp))
            {
                _reportTimestamp = dbTimestamp;
                // No stored report means no stored users.
                _reportUserCache = _reportTimestamp == null
                    ? new Dictionary<int, ReportUser>()
                    : (await _userReportDatabase.GetUsersAsync(cancellationToken).ConfigureAwait(false)).ToDictionary(u => u.UserId);
            }

            // Restarted even when nothing changed, so the next check comes a minute later.
            _reportRefreshStopwatch.Restart();
        }

        private ReportUser CreateReportUser(ServerUser user)
        {
            // Copies the user fields from the cache user; Other is left empty.
            return new ReportUser
            {
                UserId = user.UserId,
                Username = user.Username,
                DisplayName = user.DisplayName,
                UpdatedUtcTime = user.UpdatedUtcTime,
                Timestamp = user.Timestamp,
                Other = new Dictionary<string, string>(),
            };
        }
    }
}
