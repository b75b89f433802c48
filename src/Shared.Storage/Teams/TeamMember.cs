/*
 * Identifies a user in a team, optionally narrowed to one device. A null DeviceName means any
 * device. Equality and hashing ignore the case of the device name, so a HashSet or Distinct treats
 * "PC" and "pc" as the same member.
 */
using System;
using Oblatix.ManicTime.Shared.Helpers;

namespace Shared.Storage.Teams
{
	public class TeamMember
	{
		public int UserId { get; }
		public string DeviceName { get; }

		public TeamMember(int userId, string deviceName)
		{
			UserId = userId;
			// Whitespace-only and empty names both become null, so they mean any device.
			DeviceName = deviceName?.Trim();

			if (DeviceName == string.Empty)
			{
				DeviceName = null;
			}
		}
		
		public static TeamMember Parse(string teamMember)
		{
			if (teamMember == null)
			{
				throw new ArgumentNullException(nameof(teamMember));
			}

			// Text before the first ";" is the user id and the rest is the device name. For
			// example, "12;Laptop" gives user 12 on "Laptop".
			var parts = teamMember.SplitFirst(";");
			if (!int.TryParse(parts.Item1, out var userId))
			{
				throw new ArgumentException("Invalid team member value: " + teamMember);
			}

			return new TeamMember(userId, parts.Item2);
		}

		public bool Includes(int userId, string deviceName)
		{
			return userId == UserId && (DeviceName == null || string.Equals(DeviceName, deviceName, StringComparison.CurrentCultureIgnoreCase));
		}
		
		public override bool Equals(object obj)
		{
			return Equals(obj as TeamMember);
		}

		public override int GetHashCode()
		{
			unchecked
			{
				// Upper-casing keeps the hash consistent with the case-insensitive Equals. For
				// example, (3,"pc") and (3,"PC") hash alike.
				return (UserId * 397) ^ (DeviceName?.ToUpperInvariant().GetHashCode() ?? 0);
			}
		}

		public string Format()
		{
			// This produces the "id;device" form that Parse reads, or the bare id when there is no
			// device.
			return DeviceName != null ? $"{UserId};{DeviceName}" : UserId.ToString();
		}
		
		protected bool Equals(TeamMember other)
		{
			return other != null && UserId == other.UserId && string.Equals(DeviceName, other.DeviceName, StringComparison.InvariantCultureIgnoreCase);
		}

		public override string ToString()
		{
			return $"{UserId}; {DeviceName}";
		}
	}
}
