/*
 * Keeps the stored team report in step with the in-memory team cache. It holds the last known
 * report timestamp and a copy of the teams as last written, reloading both when no timestamp is
 * held or more than a minute has passed. UpdateAsync compares cached teams to that copy by id and
 * timestamp and sends the creates, updates and deletes as one database update. On success the copy
 * is rebuilt from the cache; on failure both are reset so the next call starts from the database.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Profiling;
using Shared.Storage.Teams;
using Shared.Storage.Teams.Caching;

namespace Shared.Storage.Reporting.TeamReporting
{
	public class TeamReportUpdater
	{
		private readonly ITeamReportDatabase _teamReportDatabase;
		private readonly TeamCache _teamCache;
		private RandomSequence _reportTimestamp;
		private Dictionary<int, ReportTeam> _reportTeamCache;
		private readonly Stopwatch _reportRefreshStopwatch;

		public TeamReportUpdater(
			ITeamReportDatabase teamReportDatabase,
			TeamCache teamCache)
		{
			_teamReportDatabase = teamReportDatabase;
			_teamCache = teamCache;
			_reportTeamCache = new Dictionary<int, ReportTeam>();
			_reportRefreshStopwatch = Stopwatch.StartNew();
		}

		public async Task UpdateAsync(CancellationToken cancellationToken)
		{
			using (Profiler.Task("TeamReportUpdater.Update"))
			{
				var currentTeams = _teamCache.Teams;
				// A held timestamp is trusted for at most one minute before being re-read. The
				// refresh also catches reports changed or deleted elsewhere.
				if (_reportTimestamp == null || _reportRefreshStopwatch.Elapsed > TimeSpan.FromMinutes(1))
				{
					await RefreshReportTimestampFromDbAsync(cancellationToken).ConfigureAwait(false);
				}

				// The count check catches removed teams, because All only walks current teams.
				// Equal counts with every timestamp matching mean there is nothing to write.
				if (_reportTimestamp != null && currentTeams.Length == _reportTeamCache.Count && currentTeams.All(t => Equals(t.Timestamp, _reportTeamCache.GetValueOrDefault(t.TeamId)?.Timestamp)))
				{
					return;
				}

				var createTeams = currentTeams.Where(t => !_reportTeamCache.ContainsKey(t.TeamId)).Select(CreateReportTeam).ToArray();
				var updateTeams = currentTeams.Select(t => new { Team = t, ReportTeam = _reportTeamCache.GetValueOrDefault(t.TeamId) })
					.Where(x => x.ReportTeam != null && !Equals(x.ReportTeam.Timestamp, x.Team.Timestamp)).Select(x => CreateReportTeam(x.Team))
					.ToArray();
				// A stored team whose id is absent from the cache is deleted.
				var deleteTeams = _reportTeamCache.Values.Where(t1 => _teamCache.Teams.All(t2 => t2.TeamId != t1.TeamId)).Select(t => t.TeamId).ToArray();

				var update = new TeamReportUpdate(
					_reportTimestamp,
					createTeams,
					updateTeams,
					deleteTeams);

				try
				{
					_reportTimestamp = await _teamReportDatabase.UpdateReportAsync(update, cancellationToken).ConfigureAwait(false);
					// The copy is built from the teams just sent, not re-read from the database.
					_reportTeamCache = currentTeams.Select(CreateReportTeam).ToDictionary(t => t.TeamId);
				}
				catch (Exception)
				{
					// Clearing the timestamp forces a database refresh on the next call.
					_reportTimestamp = null;
					_reportTeamCache = new Dictionary<int, ReportTeam>();

					throw;
				}
			}
		}

		public async Task DeleteAsync(CancellationToken cancellationToken)
		{
			using (Profiler.Task("EnvironmentReportUpdater.Delete"))
			{
				var timestamp = await _teamReportDatabase.GetReportTimestampAsync(cancellationToken).ConfigureAwait(false);
				if (timestamp == null)
				{
					return;
				}

				await _teamReportDatabase.DeleteReportAsync(timestamp, cancellationToken).ConfigureAwait(false);
				_reportTimestamp = null;
				_reportTeamCache = new Dictionary<int, ReportTeam>();
			}
		}

		public void ClearCache()
		{
			// Only the timestamp is cleared. The team copy is replaced on the next refresh only if
			// the database timestamp differs from null.
			_reportTimestamp = null;
		}

		private async Task RefreshReportTimestampFromDbAsync(CancellationToken cancellationToken)
		{
			var dbTimestamp = await _teamReportDatabase.GetReportTimestampAsync(cancellationToken).ConfigureAwait(false);
			// Teams are reloaded only when the stored timestamp differs from the held one. A
			// missing report (null) gives an empty copy.
			if (!Equals(dbTimestamp, _reportTimestamp))
			{
				_reportTimestamp = dbTimestamp;
				_reportTeamCache = _reportTimestamp == null
					? new Dictionary<int, ReportTeam>()
					: (await _teamReportDatabase.GetTeamsAsync(cancellationToken).ConfigureAwait(false)).ToDictionary(t => t.TeamId);
			}

			_reportRefreshStopwatch.Restart();
		}

		private ReportTeam CreateReportTeam(Team team)
		{
			return new ReportTeam
			{
				TeamId = team.TeamId,
				Name = team.Name,
				Members = team.Members.Select(m => new ReportTeamMember
				{
					UserId = m.UserId,
					DeviceDisplayName = m.DeviceName ?? string.Empty,
				}).ToArray(),
				UpdatedUtcTime = team.UpdatedUtcTime,
				Timestamp = team.Timestamp,
				Other = new Dictionary<string, string>(),
			};
		}
	}
}
