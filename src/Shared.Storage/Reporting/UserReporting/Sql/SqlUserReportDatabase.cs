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

namespace Shared.Storage.Reporting.UserReporting.Sql
{
    public class SqlUserReportDatabase : IUserReportDatabase
    {
        private readonly string _publicReportName;
        private readonly ISqlUserReportDatabaseProvider _databaseProvider;
        private readonly SqlDocumentDatabase _documentDatabase;
        private readonly ISqlDatabase _database;

        public SqlUserReportDatabase(string reportName, ISqlDatabase database, ISqlUserReportDatabaseProvider databaseProvider, SqlDocumentDatabase documentDatabase)
        {
            _publicReportName = ReportNames.GetPublicName(reportName);
            _databaseProvider = databaseProvider;
            _documentDatabase = documentDatabase;
            _database = database;

            _documentDatabase.Configure(DocumentConfiguration.Create<UserReportDto>()
                .SetDocumentType("UserReport")
                .SetId(r => r.ReportName, false)
                .DisableSequence()
                .SetComputedTimestamp(t => t.Timestamp, t => RandomSequenceExtensions.Next(RandomSequence.Parse(t)).Format())
                .DoNotSerialize(t => t.Timestamp)
                .SetUpdateDocumentMetadata((r, dm) =>
                {
                    r.ReportName = dm.Id;
                    r.Timestamp = dm.Timestamp;
                    return r;
                }));
        }

        public async Task<RandomSequence> GetReportTimestampAsync(CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserReport.GetReport"))
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                var report = await _documentDatabase.GetAsync<UserReportDto>(connection, DocumentQuery.All.WithIds(_publicReportName), cancellationToken).ConfigureAwait(false);

                return report.Select(r => RandomSequence.Parse(r.Timestamp)).SingleOrDefault();
            }
        }

        public async Task<RandomSequence> UpdateReportAsync(UserReportUpdate update, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserReport.Update"))
            using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                var updatedReport = await UpdateReportAsync(transaction, update, cancellationToken).ConfigureAwait(false);

                if (update.DeleteUsers.Any())
                {
                    await DeleteUsersAsync(transaction, update.DeleteUsers, cancellationToken).ConfigureAwait(false);
                }

                if (update.UpdateUsers.Any())
                {
                    await UpdateUsersAsync(transaction, update.UpdateUsers, cancellationToken).ConfigureAwait(false);
                }

                if (update.CreateUsers.Any())
                {
                    await CreateUsersAsync(transaction, update.CreateUsers, cancellationToken).ConfigureAwait(false);
                }

                transaction.Commit();

                return RandomSequence.Parse(updatedReport.Timestamp);
            }
        }

        public async Task DeleteReportAsync(RandomSequence timestamp, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserReport.Delete"))
            using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                var deletedCount = await _documentDatabase.DeleteAsync<UserReportDto>(transaction, DocumentQuery.All.WithIds(_publicReportName).WithTimestamp(timestamp.Format()), cancellationToken).ConfigureAwait(false);
                if (deletedCount != 1)
                {
                    throw new DBConcurrencyException($"User report '{_publicReportName}' not deleted.");
                }

                cancellationToken.ThrowIfCancellationRequested();
                await transaction.ExecuteNonQueryAsync(_databaseProvider.DeleteAllUsersSql(), cancellationToken).ConfigureAwait(false);

                transaction.Commit();
            }
        }

        public async Task<ReportUser[]> GetUsersAsync(CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserReport.GetUsers"))
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                return connection.EnumerateValues(_databaseProvider.GetAllUsersSql())
                    .Select(r => new ReportUser
                    {
                        UserId = r[0].AsInt32(),
                        Username = r[1].AsString(),
                        DisplayName = r[2].AsString(),
                        UpdatedUtcTime = r[3].AsUtcDateTime(),
                        Timestamp = RandomSequence.Parse(r[4].AsString()),
                        Other = JsonConvert.DeserializeObject<Dictionary<string, string>>(r[5].AsString())
                    })
                    .ToArray();
            }
        }

        private async Task<UserReportDto> UpdateReportAsync(IDatabaseTransaction transaction, UserReportUpdate update, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserReport.UpdateReport"))
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (update.Timestamp == null)
                {
                    return await _documentDatabase.CreateAsync(transaction, new UserReportDto
                    {
                        ReportName = _publicReportName,
                    }, cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    var report = new UserReportDto
                    {
                        ReportName = _publicReportName,
                        Timestamp = update.Timestamp.Format(),
                    };

                    return await _documentDatabase.UpdateAsync(transaction, report, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        private async Task CreateUsersAsync(IDatabaseTransaction transaction, ReportUser[] users, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserReport.CreateUsers"))
            {
                cancellationToken.ThrowIfCancellationRequested();

                var rows = users.Select(u => DbRow.Create(u.UserId, u.Username, u.DisplayName, DateTime.SpecifyKind(u.UpdatedUtcTime, DateTimeKind.Unspecified), u.Timestamp.Format(),
                    JsonConvert.SerializeObject(u.Other, JsonSettings.Default))).ToArray();
                await transaction.InsertRowsAsync(_databaseProvider.UserTable, rows, cancellationToken).ConfigureAwait(false);
            }
        }

        private async Task UpdateUsersAsync(IDatabaseTransaction transaction, ReportUser[] users, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserReport.UpdateUsers"))
            {
                foreach (var user in users)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    var updatedCount = await transaction.ExecuteNonQueryAsync(_databaseProvider.UpdateUserSql(),
                        new[]
                        {
                            DbQueryParameter.Create("UserId", user.UserId),
                            DbQueryParameter.Create("Username", user.Username),
                            DbQueryParameter.Create("DisplayName", user.DisplayName),
                            DbQueryParameter.Create("UpdatedUtcTime", DateTime.SpecifyKind(user.UpdatedUtcTime, DateTimeKind.Unspecified)),
                            DbQueryParameter.Create("Timestamp", user.Timestamp.Format()),
                            DbQueryParameter.Create("Other", JsonConvert.SerializeObject(user.Other, JsonSettings.Default))
                        }, cancellationToken).ConfigureAwait(false);
                    if (updatedCount != 1)
                    {
                        throw new DBConcurrencyException($"User '{user.UserId}' not updated.");
                    }
                }
            }
        }

        private async Task DeleteUsersAsync(IDatabaseTransaction transaction, int[] users, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserReport.DeleteUsers"))
            {
                foreach (var batch in users.Batch(100))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    var parameters = batch.Select((id, i) => DbQueryParameter.Create("UserId" + i, id)).ToArray();

                    await transaction.ExecuteNonQueryAsync(
                            _databaseProvider.DeleteUsersSql(parameters.Select(p => p.Name)),
                            parameters,
                            cancellationToken)
                        .ConfigureAwait(false);
                }
            }
        }
    }
}
