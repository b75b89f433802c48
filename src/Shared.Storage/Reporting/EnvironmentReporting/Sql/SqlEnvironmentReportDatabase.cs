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

namespace Shared.Storage.Reporting.EnvironmentReporting.Sql
{
    public class SqlEnvironmentReportDatabase : IEnvironmentReportDatabase
    {
        private readonly string _publicReportName;
        private readonly ISqlEnvironmentReportDatabaseProvider _databaseProvider;
        private readonly SqlDocumentDatabase _documentDatabase;
        private readonly ISqlDatabase _database;

        public SqlEnvironmentReportDatabase(string reportName, ISqlDatabase database, ISqlEnvironmentReportDatabaseProvider databaseProvider, SqlDocumentDatabase documentDatabase)
        {
            _publicReportName = ReportNames.GetPublicName(reportName);
            _databaseProvider = databaseProvider;
            _documentDatabase = documentDatabase;
            _database = database;

            _documentDatabase.Configure(DocumentConfiguration.Create<EnvironmentReportDto>()
                .SetDocumentType("EnvironmentReport")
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
            using (Profiler.Task("EnvironmentReport.GetReport"))
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                var report = await _documentDatabase.GetAsync<EnvironmentReportDto>(connection, DocumentQuery.All.WithIds(_publicReportName), cancellationToken).ConfigureAwait(false);

                return report.Select(r => RandomSequence.Parse(r.Timestamp)).SingleOrDefault();
            }
        }

        public async Task<RandomSequence> UpdateReportAsync(EnvironmentReportUpdate update, CancellationToken cancellationToken)
        {
            using (Profiler.Task("EnvironmentReport.Update"))
            using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                var updatedReport = await UpdateReportAsync(transaction, update, cancellationToken).ConfigureAwait(false);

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

                transaction.Commit();

                return RandomSequence.Parse(updatedReport.Timestamp);
            }
        }

        public async Task DeleteReportAsync(RandomSequence timestamp, CancellationToken cancellationToken)
        {
            using (Profiler.Task("EnvironmentReport.Delete"))
            using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                var deletedCount = await _documentDatabase.DeleteAsync<EnvironmentReportDto>(transaction, DocumentQuery.All.WithIds(_publicReportName).WithTimestamp(timestamp.Format()), cancellationToken).ConfigureAwait(false);
                if (deletedCount != 1)
                {
                    throw new DBConcurrencyException($"Environment report '{_publicReportName}' not deleted.");
                }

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

        private async Task<EnvironmentReportDto> UpdateReportAsync(IDatabaseTransaction transaction, EnvironmentReportUpdate update, CancellationToken cancellationToken)
        {
            using (Profiler.Task("EnvironmentReport.UpdateReport"))
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (update.Timestamp == null)
                {
                    return await _documentDatabase.CreateAsync(transaction, new EnvironmentReportDto
                    {
                        ReportName = _publicReportName,
                    }, cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    var report = new EnvironmentReportDto
                    {
                        ReportName = _publicReportName,
                        Timestamp = update.Timestamp.Format(),
                    };

                    return await _documentDatabase.UpdateAsync(transaction, report, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        private async Task CreateEnvironmentsAsync(IDatabaseTransaction transaction, ReportEnvironment[] environments, CancellationToken cancellationToken)
        {
            using (Profiler.Task("EnvironmentReport.CreateEnvironments"))
            {
                cancellationToken.ThrowIfCancellationRequested();

                var rows = environments.Select(e => DbRow.Create(e.EnvironmentId, e.DeviceName, e.DeviceDisplayName, DateTime.SpecifyKind(e.UpdatedUtcTime, DateTimeKind.Unspecified), e.Timestamp.Format(),
                    JsonConvert.SerializeObject(e.Other, JsonSettings.Default))).ToArray();
                await transaction.InsertRowsAsync(_databaseProvider.EnvironmentTable, rows, cancellationToken).ConfigureAwait(false);
            }
        }

        private async Task UpdateEnvironmentsAsync(IDatabaseTransaction transaction, ReportEnvironment[] environments, CancellationToken cancellationToken)
        {
            using (Profiler.Task("EnvironmentReport.UpdateEnvironments"))
            {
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
