/*
 * Persists one named team report as a document record plus rows in a team table and a team-member
 * table. The document stores only the report's name, used as its id, and a timestamp that each
 * write advances. A write opens one transaction, saves the report document first, then applies
 * team deletes, updates and creates, and commits last. If any step throws, the commit is never
 * reached. Reads open a plain connection and rebuild teams by joining member rows to team rows in
 * memory by team id.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Json;
using Oblatix.ManicTime.Shared.Profiling;
using Newtonsoft.Json;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;
using Shared.Storage.DocumentDb;

namespace Shared.Storage.Reporting.TeamReporting.Sql
{
    public class SqlTeamReportDatabase : ITeamReportDatabase
    {
        private readonly string _publicReportName;
        private readonly ISqlTeamReportDatabaseProvider _databaseProvider;
        private readonly SqlDocumentDatabase _documentDatabase;
        private readonly ISqlDatabase _database;

        public SqlTeamReportDatabase(
            string reportName,
            ISqlDatabase database,
            ISqlTeamReportDatabaseProvider teamReportDatabaseProvider,
            SqlDocumentDatabase documentDatabase)
        {
            // The public name is the document id for every read, update and delete of the report
            // below.
            _publicReportName = ReportNames.GetPublicName(reportName);
            _databaseProvider = teamReportDatabaseProvider;
            _documentDatabase = documentDatabase;
            _database = database;

            // Maps TeamReportDto onto the document store. The id comes from ReportName and the
            // timestamp is computed by parsing the previous value and taking Next(). Timestamp is
            // kept out of the serialized body.
            _documentDatabase.Configure(DocumentConfiguration.Create<TeamReportDto>()
                .SetDocumentType("TeamReport")
                .SetId(r => r.ReportName, false)
                .DisableSequence()
                .SetComputedTimestamp(t => t.Timestamp, t => RandomSequence.Parse(t).Next().Format())
                .DoNotSerialize(t => t.Timestamp)
                .SetUpdateDocumentMetadata((r, dm) =>
                {
                    // Copies the stored id and timestamp back onto the returned dto, so the dto
                    // from Create/UpdateAsync carries the new timestamp that the public
                    // UpdateReportAsync returns.
                    r.ReportName = dm.Id;
                    r.Timestamp = dm.Timestamp;
                    return r;
                }));
        }

        public async Task<RandomSequence> GetReportTimestampAsync(CancellationToken cancellationToken)
        {
            using (Profiler.Task("TeamReport.GetReport"))
            using (var connection = await _database.OpenConnectionAsync(cancellationToken))
            {
                var reports = await _documentDatabase.GetAsync<TeamReportDto>(connection, DocumentQuery.All.WithIds(_publicReportName), cancellationToken);

                // No stored report gives null, which callers treat as "no report". A second
                // document with the same id would make SingleOrDefault throw.
                return reports.Select(r => RandomSequence.Parse(r.Timestamp)).SingleOrDefault();
            }
        }

        public async Task<RandomSequence> UpdateReportAsync(TeamReportUpdate update, CancellationToken cancellationToken)
        {
            using (Profiler.Task("TeamReport.Update"))
            using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                // The report document is written before any team rows, and its new timestamp
                // becomes this method's result.
                var updatedReport = await UpdateReportAsync(transaction, update, cancellationToken).ConfigureAwait(false);

                // Each list is applied only when non-empty, so an update that touches only the
                // report timestamp issues no team SQL.
                if (update.DeleteTeams.Any())
                {
                    await DeleteTeamsAsync(transaction, update.DeleteTeams, cancellationToken).ConfigureAwait(false);
                }

                if (update.UpdateTeams.Any())
                {
                    await UpdateTeamsAsync(transaction, update.UpdateTeams, cancellationToken).ConfigureAwait(false);
                }

                if (update.CreateTeams.Any())
                {
                    await CreateTeamsAsync(transaction, update.CreateTeams, cancellationToken).ConfigureAwait(false);
                }

                // Commit happens only after every step succeeds. A concurrency exception from any
                // step leaves all of them uncommitted.
                transaction.Commit();

                return RandomSequence.Parse(updatedReport.Timestamp);
            }
        }

        public async Task DeleteReportAsync(RandomSequence timestamp, CancellationToken cancellationToken)
        {
            using (Profiler.Task("TeamReport.Delete"))
            using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                // The filter is both id and timestamp, so a report that is missing or has been
                // rewritten since the caller read it deletes nothing. That case raises
                // DBConcurrencyException before the team tables are touched.
                var deletedCount = await _documentDatabase.DeleteAsync<TeamReportDto>(transaction, DocumentQuery.All.WithIds(_publicReportName).WithTimestamp(timestamp.Format()), cancellationToken);
                if (deletedCount != 1)
                {
                    throw new DBConcurrencyException($"User report '{_publicReportName}' not deleted.");
                }

                cancellationToken.ThrowIfCancellationRequested();
                // Member rows are cleared before team rows. Both statements remove every row in
                // their table, not just rows tied to a team id.
                await transaction.ExecuteNonQueryAsync(_databaseProvider.DeleteAllTeamMembersSql(), cancellationToken).ConfigureAwait(false);

                cancellationToken.ThrowIfCancellationRequested();
                await transaction.ExecuteNonQueryAsync(_databaseProvider.DeleteAllTeamsSql(), cancellationToken).ConfigureAwait(false);

                transaction.Commit();
            }
        }

        public async Task<ReportTeam[]> GetTeamsAsync(CancellationToken cancellationToken)
        {
            using (Profiler.Task("TeamReport.GetUsers"))
            using (var connection = await _database.OpenConnectionAsync(cancellationToken))
            {
                // Member rows are grouped by their first column (TeamId) into arrays keyed by team
                // id. For example, rows (5,10,"A") and (5,11,"B") become 5 → two members.
                var membersByTeamId = connection.EnumerateValues(_databaseProvider.GetAllTeamMembersSql())
                    .GroupBy(r => r[0].AsInt32())
                    .ToDictionary(g => g.Key, g => g
                        .Select(r => new ReportTeamMember
                        {
                            UserId = r[1].AsInt32(),
                            DeviceDisplayName = r[2].AsString()
                        })
                        .ToArray());

                // Columns are read by position and must follow the select order in GetAllTeamsSql:
                // TeamId, Name, UpdatedUtcTime, Timestamp, Other.
                return connection.EnumerateValues(_databaseProvider.GetAllTeamsSql())
                    .Select(r => new ReportTeam
                    {
                        TeamId = r[0].AsInt32(),
                        Name = r[1].AsString(),
                        Members = membersByTeamId.GetValueOrDefault(r[0].AsInt32()) ?? Array.Empty<ReportTeamMember>(),
                        UpdatedUtcTime = r[2].AsUtcDateTime(),
                        Timestamp = RandomSequence.Parse(r[3].AsString()),
                        Other = JsonConvert.DeserializeObject<Dictionary<string, string>>(r[4].AsString())
                    })
                    .ToArray();
            }
        }

        /// <summary>
        /// A null timestamp means no report is known to exist, so a new document holding only the
        /// name is created. Otherwise the document is updated with the expected timestamp the
        /// caller holds.
        /// </summary>
        private async Task<TeamReportDto> UpdateReportAsync(IDatabaseTransaction transaction, TeamReportUpdate update, CancellationToken cancellationToken)
        {
            using (Profiler.Task("TeamReport.UpdateReport"))
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (update.Timestamp == null)
                {
                    return await _documentDatabase.CreateAsync(transaction, new TeamReportDto
                    {
                        ReportName = _publicReportName,
                    }, cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    var report = new TeamReportDto
                    {
                        ReportName = _publicReportName,
                        Timestamp = update.Timestamp.Format(),
                    };

                    return await _documentDatabase.UpdateAsync(transaction, report, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        private async Task CreateTeamsAsync(IDatabaseTransaction transaction, ReportTeam[] teams, CancellationToken cancellationToken)
        {
            using (Profiler.Task("TeamReport.UpdateTeams"))
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Values follow the TeamTableColumns order. SpecifyKind only changes the Kind flag
                // to Unspecified and keeps the clock value, so a UTC 12:00 is stored as 12:00.
                var rows = teams.Select(t => DbRow.Create(t.TeamId, t.Name, DateTime.SpecifyKind(t.UpdatedUtcTime, DateTimeKind.Unspecified), t.Timestamp.Format(),
                    JsonConvert.SerializeObject(t.Other, JsonSettings.Default))).ToArray();
                await transaction.InsertRowsAsync(_databaseProvider.TeamTable, rows, cancellationToken).ConfigureAwait(false);

                // Members of all created teams are inserted in one batch after their team rows.
                await InsertTeamMembersAsync(transaction, teams, cancellationToken).ConfigureAwait(false);
            }
        }

        private async Task UpdateTeamsAsync(IDatabaseTransaction transaction, ReportTeam[] teams, CancellationToken cancellationToken)
        {
            using (Profiler.Task("TeamReport.UpdateTeamsAsync"))
            {
                foreach (var team in teams)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // Each team is updated by id. Any count other than 1, for example when the row
                    // was never created, raises DBConcurrencyException and aborts the whole
                    // update.
                    var updatedCount = await transaction.ExecuteNonQueryAsync(_databaseProvider.UpdateTeamSql(),
                        new[]
                        {
                            DbQueryParameter.Create("TeamId", team.TeamId),
                            DbQueryParameter.Create("Name", team.Name),
                            DbQueryParameter.Create("UpdatedUtcTime", DateTime.SpecifyKind(team.UpdatedUtcTime, DateTimeKind.Unspecified)),
                            DbQueryParameter.Create("Timestamp", team.Timestamp.Format()),
                            DbQueryParameter.Create("Other", JsonConvert.SerializeObject(team.Other, JsonSettings.Default))
                        }, cancellationToken).ConfigureAwait(false);
                    if (updatedCount != 1)
                    {
                        throw new DBConcurrencyException($"User '{team.TeamId}' not updated.");
                    }

                    // Members are replaced rather than merged. All rows for the team are deleted
                    // using a single "TeamId" parameter, and the current list is then re-inserted.
                    await transaction.ExecuteNonQueryAsync(
                            _databaseProvider.DeleteTeamMembersSql(new[]
                            {
                                "TeamId",
                            }),
                            new[] { DbQueryParameter.Create("TeamId", team.TeamId) },
                            cancellationToken)
                        .ConfigureAwait(false);
                    if (team.Members.Any())
                    {
                        await InsertTeamMembersAsync(transaction, new[] { team }, cancellationToken).ConfigureAwait(false);
                    }
                }
            }
        }

        private async Task DeleteTeamsAsync(IDatabaseTransaction transaction, int[] teams, CancellationToken cancellationToken)
        {
            using (Profiler.Task("TeamReport.DeleteTeams"))
            {
                // Ids are sent 100 at a time to keep the IN list bounded. For example, 250 ids run
                // three rounds of 100, 100 and 50.
                foreach (var batch in teams.Batch(100))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // Parameter names restart per batch as TeamId0, TeamId1, and so on. The same
                    // names are used to build both IN lists, so SQL and parameters line up.
                    var parameters = batch.Select((id, i) => DbQueryParameter.Create("TeamId" + i, id)).ToArray();

                    // Member rows are deleted before their teams within each batch.
                    await transaction.ExecuteNonQueryAsync(
                            _databaseProvider.DeleteTeamMembersSql(parameters.Select(p => p.Name)),
                            parameters,
                            cancellationToken)
                        .ConfigureAwait(false);

                    await transaction.ExecuteNonQueryAsync(
                            _databaseProvider.DeleteTeamsSql(parameters.Select(p => p.Name)),
                            parameters,
                            cancellationToken)
                        .ConfigureAwait(false);
                }
            }
        }

        private async Task InsertTeamMembersAsync(IDatabaseTransaction transaction, ReportTeam[] teams, CancellationToken cancellationToken)
        {
            // Flattens every team's members into (TeamId, UserId, DeviceDisplayName) rows in
            // TeamMemberTable column order. Teams with no members add no rows, and the insert is
            // skipped when nothing results.
            var teamMembers = teams.SelectMany(t => t.Members, (t, m) => DbRow.Create(t.TeamId, m.UserId, m.DeviceDisplayName)).ToArray();

            if (teamMembers.Any())
            {
                await transaction.InsertRowsAsync(_databaseProvider.TeamMemberTable, teamMembers, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
