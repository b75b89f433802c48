/*
 * Defines the column layouts of the team and team-member tables. Each table name is the prefix
 * followed by "Team" or "TeamMember", so prefix "Rpt" gives "RptTeam".
 */
using System;
using Shared.Storage.Databases;

namespace Shared.Storage.Reporting.TeamReporting.Sql
{
	public static class TeamReportTables
	{
		/// <summary>
		/// Row values built in SqlTeamReportDatabase follow this column order positionally.
		/// </summary>
		private static readonly DbColumn[] TeamTableColumns =
		{
			DbColumn.Create<int>("TeamId"),
			DbColumn.Create<string>("Name"),
			DbColumn.Create<DateTime>("UpdatedUtcTime"),
			DbColumn.Create<string>("Timestamp"),
			DbColumn.Create<string>("Other")
		};

		private static readonly DbColumn[] TeamMemberTableColumns =
		{
			DbColumn.Create<int>("TeamId"),
			DbColumn.Create<int>("UserId"),
			DbColumn.Create<string>("DeviceDisplayName")
		};

		public static DbTable TeamTable(string tablePrefix)
		{
			return DbTable.Create(tablePrefix + "Team", TeamTableColumns);
		}

		public static DbTable TeamMemberTable(string tablePrefix)
		{
			return DbTable.Create(tablePrefix + "TeamMember", TeamMemberTableColumns);
		}
	}
}
