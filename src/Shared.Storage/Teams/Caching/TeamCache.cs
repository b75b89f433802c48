/*
 * Team cache keyed by team id, loaded from the team database and fed save events as (team id,
 * saved team) pairs, with a timestamp selector tolerating null.
 */
using System;
using System.Reactive.Linq;
using Shared.Storage.Caching;

namespace Shared.Storage.Teams.Caching
{
	public class TeamCache : TimestampedValueCache<int, Team>
	{
		public Team[] Teams => Values;

		public TeamCache(TeamDatabase teamDatabase, IObservable<TeamSaved> teamSavedObservable)
			: base(teamDatabase.GetAllAsync, t => t?.Timestamp, t => t.TeamId, teamSavedObservable.Select(s => (s.TeamId, s.TeamAfterSave)))
		{
		}
	}
}
