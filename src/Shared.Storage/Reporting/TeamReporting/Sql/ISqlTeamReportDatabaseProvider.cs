/*
 * Supplies SQL text and DbTable descriptions for a team table and a team member table; per-team
 * deletes are built from the given parameter names for team ids.
 */
using System.Collections.Generic;
using Shared.Storage.Databases;

namespace Shared.Storage.Reporting.TeamReporting.Sql
{
    public interface ISqlTeamReportDatabaseProvider
    {
        DbTable TeamTable { get; }
        DbTable TeamMemberTable { get; }
        string GetAllTeamsSql();
        string GetAllTeamMembersSql();
        string UpdateTeamSql();
        string DeleteTeamsSql(IEnumerable<string> teamIdParameters);
        string DeleteTeamMembersSql(IEnumerable<string> teamIdParameters);
        string DeleteAllTeamsSql();
        string DeleteAllTeamMembersSql();
    }
}
