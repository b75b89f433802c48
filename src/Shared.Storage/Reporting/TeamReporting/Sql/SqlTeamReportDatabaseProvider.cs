/*
 * Builds the SQL text for the team and team-member tables, whose names come from the table prefix
 * given at construction. Select lists are read by position in SqlTeamReportDatabase. Update and
 * delete statements use named parameters that the caller supplies.
 */
using System.Collections.Generic;
using System.Linq;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;

namespace Shared.Storage.Reporting.TeamReporting.Sql
{
	public class SqlTeamReportDatabaseProvider : ISqlTeamReportDatabaseProvider
	{
		public DbTable TeamTable { get; }
		public DbTable TeamMemberTable { get; }

		public SqlTeamReportDatabaseProvider(string tablePrefix)
		{
			TeamTable = TeamReportTables.TeamTable(tablePrefix);
			TeamMemberTable = TeamReportTables.TeamMemberTable(tablePrefix);
		}

		public string GetAllTeamsSql()
		{
			return $"select TeamId, Name, UpdatedUtcTime, Timestamp, Other from {TeamTable.Name} ";
		}

		public string GetAllTeamMembersSql()
		{
			return $"select TeamId, UserId, DeviceDisplayName from {TeamMemberTable.Name} ";
		}

		public string UpdateTeamSql()
		{
			// Every parameter used here (@TeamId, @Name, @UpdatedUtcTime, @Timestamp and @Other)
			// must be supplied by the caller under the same name.
			return $"update {TeamTable.Name} set Name = @Name, UpdatedUtcTime = @UpdatedUtcTime, Timestamp = @Timestamp, Other = @Other where TeamId = @TeamId";
		}

		public string DeleteTeamsSql(IEnumerable<string> teamIdParameters)
		{
			// Each name gets "@" and is joined into the IN list. For example,
			// ["TeamId0","TeamId1"] gives "where TeamId in (@TeamId0, @TeamId1)".
			return $"delete from {TeamTable.Name} where TeamId in ({string.Join(", ", teamIdParameters.Select(p => "@" + p))})";
		}

		public string DeleteTeamMembersSql(IEnumerable<string> teamIdParameters)
		{
			return $"delete from {TeamMemberTable.Name} where TeamId in ({string.Join(", ", teamIdParameters.Select(p => "@" + p))})";
		}

		/// <summary>
		/// Removes every row, with no filter.
		/// </summary>
		public string DeleteAllTeamsSql()
		{
			return $"delete from {TeamTable.Name}";
		}

		public string DeleteAllTeamMembersSql()
		{
			return $"delete from {TeamMemberTable.Name}";
		}
	}
}
