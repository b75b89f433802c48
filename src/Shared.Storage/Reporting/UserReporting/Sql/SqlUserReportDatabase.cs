/*
 * Keeps the user report in SQL as a report document plus a user table. UpdateReportAsync saves the
 * document against the previous timestamp, then deletes, updates and inserts user rows, all in one
 * transaction that is committed only after every step succeeds. DeleteReportAsync removes the
 * document and every user row within one transaction in the same way. Reads use a plain
 * connection. All SQL text and the table description come from the provider.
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
using Shared.Storage.Reporting.Sql;

namespace Shared.Storage.Reporting.UserReporting.Sql
{
    public class SqlUserReportDatabase : IUserReportDatabase
    {
        /// <summary>
        /// Stores the report's timestamp under the document kind "UserReport" and the given report
        /// name.
        /// </summary>
        private readonly SqlReportDocument<UserReportDto> _reportDocument;
        private readonly ISqlUserReportDatabaseProvider _databaseProvider;
        private readonly ISqlDatabase _database;

        public SqlUserReportDatabase(string reportName, ISqlDatabase database, ISqlUserReportDatabaseProvider databaseProvider, SqlDocumentDatabase documentDatabase)
        {
            _reportDocument = new SqlReportDocument<UserReportDto>("UserReport", reportName, documentDatabase);
            _databaseProvider = databaseProvider;
            _database = database;
        }

        public async Task<RandomSequence> GetReportTimestampAsync(CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserReport.GetReport"))
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                // Reads only the document's timestamp; the users are read separately by
                // GetUsersAsync.
                return await _reportDocument.GetTimestampAsync(connection, cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task<RandomSequence> UpdateReportAsync(UserReportUpdate update, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserReport.Update"))
            using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                // Saved first and inside the transaction, so the document's new timestamp and the
                // user changes are committed together.
                var timestamp = await _reportDocument.SaveAsync(transaction, update.Timestamp, cancellationToken).ConfigureAwait(false);

                // Empty sets are skipped, so an update with no user changes only saves the
                // document.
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

                // Nothing of the update is kept without this commit.
                transaction.Commit();

                // UserReportUpdater keeps this timestamp and passes it back as update.Timestamp on
                // its next update.
                return timestamp;
            }
        }

        public async Task DeleteReportAsync(RandomSequence timestamp, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserReport.Delete"))
            using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                await _reportDocument.DeleteAsync(transaction, timestamp, cancellationToken).ConfigureAwait(false);

                cancellationToken.ThrowIfCancellationRequested();
                // Removes every user row with no filter, after the document delete has gone
                // through in the same transaction.
                await transaction.ExecuteNonQueryAsync(_databaseProvider.DeleteAllUsersSql(), cancellationToken).ConfigureAwait(false);

                transaction.Commit();
            }
        }

        public async Task<ReportUser[]> GetUsersAsync(CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserReport.GetUsers"))
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                // Columns are read by position, so they must stay in the order of GetAllUsersSql:
                // UserId, Username, DisplayName, UpdatedUtcTime, Timestamp, Other.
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

        private async Task CreateUsersAsync(IDatabaseTransaction transaction, ReportUser[] users, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserReport.CreateUsers"))
            {
                // Checked once, because all rows go in with a single insert call.
                cancellationToken.ThrowIfCancellationRequested();

                // Values are given in the order of UserTableColumns; the time's kind is set to
                // Unspecified before storing, and GetUsersAsync reads it back with AsUtcDateTime.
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
                    // Checked between users, so cancellation can stop the loop partway through,
                    // before the commit.
                    cancellationToken.ThrowIfCancellationRequested();

                    // One statement per user, because each row gets its own values.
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
                    // Anything other than exactly one changed row, such as a user removed in the
                    // meantime, throws and fails the whole update before the commit.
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
                // Deletes 100 ids per statement; for example, 250 ids give statements of 100, 100
                // and 50.
                foreach (var batch in users.Batch(100))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // Parameter names restart at UserId0 in each batch and are handed on to
                    // DeleteUsersSql, so the SQL and the parameters match.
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
