/*
 * Maps a Team to and from the mutable shape that is written as a document, with the timestamp held
 * as formatted text.
 */
using System;
using System.Linq;

namespace Shared.Storage.Teams
{
	public class TeamDto
	{
		public int TeamId { get; set; }
		public string Name { get; set; }
		public TeamMemberDto[] Members { get; set; }
		public string Timestamp { get; set; }
		public DateTime UpdatedUtcTime { get; set; }

		public Team CreateTeam()
		{
			// The conversion goes through CreateFromValues, so loaded members are trimmed and
			// de-duplicated the same way as in-memory edits. A null Members array gives an empty
			// team.
			return Team.CreateFromValues(
				TeamId,
				Name,
				Members?.Select(m => new TeamMember(m.MemberId, m.DeviceName)),
				RandomSequence.Parse(Timestamp),
				UpdatedUtcTime);
		}

		public static TeamDto Create(Team team)
		{
			if (team == null)
			{
				return null;
			}
			
			return new TeamDto()
			{
				TeamId = team.TeamId,
				Name = team.Name,
				Members = team.Members.Select(m => new TeamMemberDto()
				{
					MemberId = m.UserId,
					DeviceName = m.DeviceName,
				}).ToArray(),
				Timestamp = team.Timestamp?.Format(),
				UpdatedUtcTime = team.UpdatedUtcTime,
			};
		}
	}
}
