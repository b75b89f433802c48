/*
 * Stores the environment report in SQL as a report document, through which the report timestamp is
 * read and saved, plus one row per environment in the environment table. Reads open a connection
 * and return what they find. Each write runs in one transaction that first saves or deletes the
 * report document against the caller's timestamp and then changes the rows, and commits only after
 * every step has succeeded. A failing step throws before the commit, so the updater sees the
 * exception and drops its local copy.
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

namespace Shared.Storage.Reporting.EnvironmentReporting.Sql
{
    public class SqlEnvironmentReportDatabase : IEnvironmentReportDatabase
    {
        private readonly SqlReportDocument<EnvironmentReportDto> _reportDocument;
        private readonly ISqlEnvironmentReportDatabaseProvider _databaseProvider;
        private readonly ISqlDatabase _database;

        public SqlEnvironmentReportDatabase(string reportName, ISqlDatabase database, ISqlEnvironmentReportDatabaseProvider databaseProvider, SqlDocumentDatabase documentDatabase)
        {
            // The document is named by the fixed kind "EnvironmentReport" and the given report
            // name.
            _reportDocument = new SqlReportDocument<EnvironmentReportDto>("EnvironmentReport", reportName, documentDatabase);
            _databaseProvider = databaseProvider;
            _database = database;
        }

        public async Task<RandomSequence> GetReportTimestampAsync(CancellationToken cancellationToken)
        {
            using (Profiler.Task("EnvironmentReport.GetReport"))
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                // The updater treats a null result as no stored report.
                return await _reportDocument.GetTimestampAsync(connection, cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task<RandomSequence> UpdateReportAsync(EnvironmentReportUpdate update, CancellationToken cancellationToken)
        {
            using (Profiler.Task("EnvironmentReport.Update"))
            using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                // The document is saved first with the caller's timestamp, and the timestamp it
                // yields is what this method returns; if the save throws, no rows are touched.
                var timestamp = await _reportDocument.SaveAsync(transaction, update.Timestamp, cancellationToken).ConfigureAwait(false);

                // Deletes run before rewrites and inserts; each step is skipped when its array is
                // empty, so an update with no row changes still saves the document.
                if (update.DeleteEnvironments.Any())
                {
                    await DeleteEnvironmentsAsync(transaction, update.DeleteEnvironments, cancellationToken).ConfigureAwait(false);
                }

                if (update.UpdateEnvironments.Any())
                {
                    await UpdateEnvironmentsAsync(transaction, update.UpdateEnvironments, cancellationToken).ConfigureAwait(false);
                }

                if (update.CreateEnvironments.Any())
                {
                    await CreateEnvironmentsAsync(transaction, update.CreateEnvironments, cancellationToken).ConfigureAwait(false);
                }

                // Reached only when every step above succeeded.
                transaction.Commit();

                return timestamp;
            }
        }

        public async Task DeleteReportAsync(RandomSequence timestamp, CancellationToken cancellationToken)
        {
            using (Profiler.Task("EnvironmentReport.Delete"))
            using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                // The document is deleted against the given timestamp, then every environment row,
                // all in one transaction.
                await _reportDocument.DeleteAsync(transaction, timestamp, cancellationToken).ConfigureAwait(false);

                // A cancellation after the document delete stops before the rows are removed, and
                // no commit follows.
                cancellationToken.ThrowIfCancellationRequested();
                await transaction.ExecuteNonQueryAsync(_databaseProvider.DeleteAllEnvironmentsSql(), cancellationToken).ConfigureAwait(false);

                transaction.Commit();
            }
        }

        public async Task<ReportEnvironment[]> GetEnvironmentsAsync(CancellationToken cancellationToken)
        {
            using (Profiler.Task("EnvironmentReport.GetEnvironments"))
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                // Columns are read by position in the order GetAllEnvironmentsSql selects them;
                // Timestamp is parsed back from its formatted text and Other from JSON. ToArray
                // reads every row while the connection is still open.
                return connection.EnumerateValues(_databaseProvider.GetAllEnvironmentsSql())
                    .Select(r => new ReportEnvironment
                    {
                        EnvironmentId = r[0].AsString(),
                        DeviceName = r[1].AsString(),
                        DeviceDisplayName = r[2].AsString(),
                        UpdatedUtcTime = r[3].AsUtcDateTime(),
                        Timestamp = RandomSequence.Parse(r[4].AsString()),
                        Other = JsonConvert.DeserializeObject<Dictionary<string, string>>(r[5].AsString())
                    })
                    .ToArray();
            }
        }

        private async Task CreateEnvironmentsAsync(IDatabaseTransaction transaction, ReportEnvironment[] environments, CancellationToken cancellationToken)
        {
            using (Profiler.Task("EnvironmentReport.CreateEnvironments"))
            {
                cancellationToken.ThrowIfCancellationRequested();

                // UpdatedUtcTime is written with its kind set to Unspecified, keeping the clock
                // value, and is read back as UTC; values follow the table's column order.
                var rows = environments.Select(e => DbRow.Create(e.EnvironmentId, e.DeviceName, e.DeviceDisplayName, DateTime.SpecifyKind(e.UpdatedUtcTime, DateTimeKind.Unspecified), e.Timestamp.Format(),
                    JsonConvert.SerializeObject(e.Other, JsonSettings.Default))).ToArray();
                // All new rows go in with a single insert call.
                await transaction.InsertRowsAsync(_databaseProvider.EnvironmentTable, rows, cancellationToken).ConfigureAwait(false);
            }
        }

        private async Task UpdateEnvironmentsAsync(IDatabaseTransaction transaction, ReportEnvironment[] environments, CancellationToken cancellationToken)
        {
            using (Profiler.Task("EnvironmentReport.UpdateEnvironments"))
            {
                // Each rewrite is its own statement, with cancellation checked before each.
                foreach (var environment in environments)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    var updatedCount = await transaction.ExecuteNonQueryAsync(_databaseProvider.UpdateEnvironmentSql(),
                        new[]
                        {
                            DbQueryParameter.Create("EnvironmentId", environment.EnvironmentId),
                            DbQueryParameter.Create("DeviceName", environment.DeviceName),
                            DbQueryParameter.Create("DeviceDisplayName", environment.DeviceDisplayName),
                            DbQueryParameter.Create("UpdatedUtcTime", DateTime.SpecifyKind(environment.UpdatedUtcTime, DateTimeKind.Unspecified)),
                            DbQueryParameter.Create("Timestamp", environment.Timestamp.Format()),
                            DbQueryParameter.Create("Other", JsonConvert.SerializeObject(environment.Other, JsonSettings.Default))
                        }, cancellationToken).ConfigureAwait(false);
                    // Exactly one row must change; zero means the id has no stored row, and the
                    // thrown DBConcurrencyException ends the update before the commit.
                    if (updatedCount != 1)
                    {
                        throw new DBConcurrencyException($"Environment '{environment.EnvironmentId}' not updated.");
                    }
                }
            }
        }

        private async Task DeleteEnvironmentsAsync(IDatabaseTransaction transaction, string[] environments, CancellationToken cancellationToken)
        {
            using (Profiler.Task("EnvironmentReport.DeleteEnvironments"))
            {
                // Ids are deleted 100 at a time; for example 250 ids make batches of 100, 100 and
                // 50, each numbering its parameters from EnvironmentId0.
                foreach (var batch in environments.Batch(100))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    var parameters = batch.Select((id, i) => DbQueryParameter.Create("EnvironmentId" + i, id)).ToArray();

                    await transaction.ExecuteNonQueryAsync(
                            _databaseProvider.DeleteEnvironmentsSql(parameters.Select(p => p.Name)),
                            parameters,
                            cancellationToken)
                        .ConfigureAwait(false);
                }
            }
        }
    }
}
