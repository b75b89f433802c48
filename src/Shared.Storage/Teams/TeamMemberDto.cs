/*
 * Data carrier pairing a member id with a device name.
 */
namespace Shared.Storage.Teams
{
	public class TeamMemberDto
	{
		public int MemberId { get; set; }
		public string DeviceName { get; set; }
	}
}
