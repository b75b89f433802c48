/*
 * Builds the SQL that creates the two team report tables under one prefix.
 */
namespace Shared.Storage.Reporting.TeamReporting.Sql
{
	public static class TeamReportSchema
	{
		public static string CreateTablesSql(string tablePrefix)
		{
			// The member key spans team, user and device name, so a user may be listed once per
			// device in a team.
			return $"create table {tablePrefix}Team (TeamId int not null primary key, Name text, UpdatedUtcTime timestamp not null, Timestamp text not null, Other text); " +
				$"create table {tablePrefix}TeamMember (TeamId int not null, UserId int not null, DeviceDisplayName text not null, primary key (TeamId, UserId, DeviceDisplayName));";
		}
	}
}
