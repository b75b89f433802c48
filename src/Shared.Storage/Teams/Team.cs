/*
 * Holds a team as an immutable value: an id, a name, a member list and storage metadata, and edits
 * return a new Team instead of changing this one. All member edits go through SetMembers into
 * CreateFromValues, so each edit runs GetDistinctMembers again. A null Timestamp, as CreateNew
 * gives, marks a team that has not been stored yet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Storage.DocumentDb;

namespace Shared.Storage.Teams
{
	public class Team
	{
		public int TeamId { get; }
		public string Name { get; }
		public TeamMember[] Members { get; }
		public RandomSequence Timestamp { get; }
		public DateTime UpdatedUtcTime { get; }

		private Team(int teamId, string name, TeamMember[] members, RandomSequence timestamp, DateTime updatedUtcTime)
		{
			TeamId = teamId;
			Name = name;
			Members = members ?? new TeamMember[0];
			Timestamp = timestamp;
			UpdatedUtcTime = updatedUtcTime;
		}
		
		public static Team CreateNew(string teamName)
		{
			return new Team(0, teamName, null, null, DateTime.UtcNow);
		}

		public static Team CreateFromValues(int teamId, string name, IEnumerable<TeamMember> members, RandomSequence timestamp, DateTime updatedUtcTime)
		{
			return new Team(teamId, name, GetDistinctMembers(members).ToArray(), timestamp, updatedUtcTime);
		}

		public bool Includes(TeamMember member)
		{
			return Includes(member.UserId, member.DeviceName);
		}

		public bool Includes(int memberId, string deviceName)
		{
			return Members.Any(m => m.Includes(memberId, deviceName));
		}
		
		public Team UpdateName(string newName)
		{
			// When the name is unchanged the same instance comes back. Otherwise the members,
			// timestamp and updated time are carried over as they are.
			return newName == Name ? this : new Team(TeamId, newName, Members, Timestamp, UpdatedUtcTime);
		}
		
		public Team AddMembers(params TeamMember[] members)
		{
			return AddMembers((IEnumerable<TeamMember>)members);
		}
		
		public Team AddMembers(IEnumerable<TeamMember> members)
		{
			return SetMembers(Members.Concat(members));
		}
		
		public Team SetMembers(params TeamMember[] members)
		{
			return SetMembers((IEnumerable<TeamMember>)members);
		}
		
		public Team SetMembers(IEnumerable<TeamMember> members)
		{
			return CreateFromValues(TeamId, Name, members, Timestamp, UpdatedUtcTime);
		}
		
		public Team RemoveMember(int memberId)
		{
			return SetMembers(Members.Where(m => m.UserId != memberId));
		}
		
		private static IEnumerable<TeamMember> GetDistinctMembers(IEnumerable<TeamMember> members)
		{
			if (members == null) 
			{
				return Enumerable.Empty<TeamMember>();
			}

			// Distinct uses TeamMember equality, so ids and case-insensitive device names are
			// compared. A member with no device name matches any device, so it absorbs that user's
			// device-specific entries. For example, (5,null), (5,"PC"), (7,"pc"), (7,"PC") gives
			// (5,null), (7,"pc"), with all-device entries first. ToDictionary cannot meet a
			// duplicate key because Distinct already merged a user's null-device entries.
			var all = members.Distinct().ToArray();
            var membersWithAllSourceNames = all.Where(m => m.DeviceName == null).ToDictionary(x => x.UserId);
			return membersWithAllSourceNames.Values.Concat(all.Where(m => m.DeviceName != null &&  !membersWithAllSourceNames.ContainsKey(m.UserId)));
		}
	}
}
