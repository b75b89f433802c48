/*
 * Stores report rows in one table whose name is built from a prefix. The on-conflict clause allows
 * one live row per report name and timeline publish key. Reads return either only live rows or
 * only rows marked for deletion, and CreateReport maps both from the same column list. Every write
 * is guarded by the row's timestamp: UpdateReportAsync inserts or updates a row and gives it a new
 * timestamp, MarkReportDeletedAsync sets DeletedUtcTime, and DeleteReportAsync removes a row that
 * is already marked. Each write throws DBConcurrencyException when no row matched, so a report
 * goes from created, through any number of updates, to marked and then removed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Profiling;
using Shared.Storage.Databases;
using Shared.Storage.Sequences;

namespace Shared.Storage.Reporting.Sql
{
    /// <summary>The report rows of every report kind (by report name), each with its subscription position, min time and timestamp.</summary>
    public class SqlReportingDatabase
    {
        /// <summary>
        /// Sequence that hands out new report ids, one id per created row.
        /// </summary>
        private const string ReportIdSequenceName = "GroupReport/Report/Id";
        /// <summary>
        /// Column order here is the index order that CreateReport reads, so changing one means
        /// changing the other.
        /// </summary>
        private const string ReportColumns = "ReportId, ReportName, TimelinePublishKey, TimelineKey, SubscriptionKey, SubscriptionPosition, MinTime, Timestamp";

        private readonly string _reportTableName;
        private readonly ISqlSequence _sequence;

        public SqlReportingDatabase(string tablePrefix, ISqlSequence sequence)
        {
            // For example, the prefix "Tmp" gives the table "TmpReport".
            _reportTableName = tablePrefix + "Report";
            _sequence = sequence;
        }

        /// <summary>
        /// Runs synchronously and wraps the result in a completed task. It returns null when no
        /// live row exists for the name and publish key.
        /// </summary>
        public Task<SqlReport> GetReportAsync(IDatabaseQueryable queryable, string reportName, string timelinePublishKey, CancellationToken cancellationToken)
        {
            using (Profiler.Task("SqlReportingDatabase.GetReport"))
            {
                cancellationToken.ThrowIfCancellationRequested();

                return Task.FromResult(queryable.EnumerateValues(
                        $"select {ReportColumns} from {_reportTableName} where ReportName = @ReportName and TimelinePublishKey = @TimelinePublishKey and DeletedUtcTime is null",
                        DbQueryParameter.Create("ReportName", reportName),
                        DbQueryParameter.Create("TimelinePublishKey", timelinePublishKey))
                    .Select(CreateReport)
                    .FirstOrDefault());
            }
        }

        /// <summary>
        /// All live reports of one report name, across every timeline publish key.
        /// </summary>
        public Task<SqlReport[]> GetReportsAsync(IDatabaseQueryable queryable, string reportName, CancellationToken cancellationToken)
        {
            using (Profiler.Task("SqlReportingDatabase.GetReports"))
            {
                cancellationToken.ThrowIfCancellationRequested();

                return Task.FromResult(queryable.EnumerateValues(
                        $"select {ReportColumns} from {_reportTableName} where ReportName = @ReportName and DeletedUtcTime is null",
                        DbQueryParameter.Create("ReportName", reportName))
                    .Select(CreateReport)
                    .ToArray());
            }
        }

        /// <summary>
        /// Rows with DeletedUtcTime set, which are the only rows DeleteReportAsync can remove.
        /// </summary>
        public Task<SqlReport[]> GetReportsMarkedForDeletionAsync(IDatabaseQueryable queryable, string reportName, CancellationToken cancellationToken)
        {
            using (Profiler.Task("SqlReportingDatabase.GetReportsMarkedForDeletion"))
            {
                cancellationToken.ThrowIfCancellationRequested();

                return Task.FromResult(queryable.EnumerateValues(
                        $"select {ReportColumns} from {_reportTableName} where ReportName = @ReportName and DeletedUtcTime is not null",
                        DbQueryParameter.Create("ReportName", reportName))
                    .Select(CreateReport)
                    .ToArray());
            }
        }

        /// <summary>
        /// Updates the live report row whose timestamp is <paramref name="timestamp"/> (its MinTime only when <paramref name="updateMinTime"/>),
        /// or creates it (with <paramref name="minTime"/>) when <paramref name="timestamp"/> is null and no live row exists; each gives the row a new timestamp.
        /// </summary>
        public async Task<SqlReport> UpdateReportAsync(IDatabaseTransaction transaction, RandomSequence subscriptionPosition, DateTime updatedUtcTime, string subscriptionKey, string reportName,
            string timelinePublishKey, string timelineKey, RandomSequence timestamp, DateTime? minTime, bool updateMinTime, CancellationToken cancellationToken)
        {
            using (Profiler.Task("SqlReportingDatabase.UpdateReport"))
            {
                cancellationToken.ThrowIfCancellationRequested();

                // The row's new timestamp is the Next of the one passed in, and the caller gets it
                // back through the returned report. UpdatedUtcTime has its Kind cleared to
                // Unspecified, while its value stays the time passed in.
                var parameters = new List<DbQueryParameter>
                {
                    DbQueryParameter.Create("ReportName", reportName),
                    DbQueryParameter.Create("TimelinePublishKey", timelinePublishKey),
                    DbQueryParameter.Create("TimelineKey", timelineKey),
                    DbQueryParameter.Create("SubscriptionKey", subscriptionKey),
                    DbQueryParameter.Create("SubscriptionPosition", subscriptionPosition?.Format()),
                    DbQueryParameter.Create("UpdatedUtcTime", DateTime.SpecifyKind(updatedUtcTime, DateTimeKind.Unspecified)),
                    DbQueryParameter.Create("NewTimestamp", timestamp.Next().Format())
                };

                string sql;
                if (timestamp == null)
                {
                    // A new id is drawn from the sequence only on the insert path. Updates keep
                    // the id of the existing row.
                    var reportId = await _sequence.GetNextValueAsync(transaction, ReportIdSequenceName, 1, false, cancellationToken).ConfigureAwait(false);
                    parameters.Add(DbQueryParameter.Create("ReportId", reportId));
                    parameters.Add(DbQueryParameter.Create("MinTime", minTime));
                    // When a live row already exists for the name and publish key, "do nothing"
                    // returns no row. That case is reported below as a concurrency failure rather
                    // than an insert error.
                    sql = $"insert into {_reportTableName} (ReportId, ReportName, TimelinePublishKey, TimelineKey, SubscriptionKey, SubscriptionPosition, MinTime, UpdatedUtcTime, Timestamp) " +
                        "values (@ReportId, @ReportName, @TimelinePublishKey, @TimelineKey, @SubscriptionKey, @SubscriptionPosition, @MinTime, @UpdatedUtcTime, @NewTimestamp) " +
                        $"on conflict (ReportName, TimelinePublishKey) where DeletedUtcTime is null do nothing returning {ReportColumns}";
                }
                else
                {
                    // The update matches only the live row that still carries the caller's
                    // timestamp. A row another writer has changed since it was read has a
                    // different timestamp and is left untouched.
                    parameters.Add(DbQueryParameter.Create("Timestamp", timestamp.Format()));
                    // MinTime is bound and set only when asked. Otherwise the stored MinTime is
                    // kept.
                    if (updateMinTime)
                    {
                        parameters.Add(DbQueryParameter.Create("MinTime", minTime));
                    }

                    sql = $"update {_reportTableName} set TimelineKey = @TimelineKey, SubscriptionKey = @SubscriptionKey, SubscriptionPosition = @SubscriptionPosition, " +
                        (updateMinTime ? "MinTime = @MinTime, " : string.Empty) +
                        "UpdatedUtcTime = @UpdatedUtcTime, Timestamp = @NewTimestamp " +
                        "where ReportName = @ReportName and TimelinePublishKey = @TimelinePublishKey and DeletedUtcTime is null and Timestamp = @Timestamp " +
                        $"returning {ReportColumns}";
                }

                // Both statements return the written row, so null here means nothing was inserted
                // or updated.
                var report = transaction.EnumerateValues(sql, parameters.ToArray()).Select(CreateReport).FirstOrDefault();
                if (report == null)
                {
                    throw new DBConcurrencyException($"Report '{reportName}' of '{timelinePublishKey}' with timestamp '{timestamp?.Format()}' not updated.");
                }

                return report;
            }
        }

        /// <summary>
        /// Soft delete: the row keeps its data but stops being live. GetReportAsync and
        /// GetReportsAsync no longer return it, and a new live row with the same name and publish
        /// key can then be inserted.
        /// </summary>
        public async Task MarkReportDeletedAsync(IDatabaseTransaction transaction, DateTime deletedUtcTime, string reportName, string timelinePublishKey, RandomSequence timestamp, CancellationToken cancellationToken)
        {
            using (Profiler.Task("SqlReportingDatabase.MarkReportDeleted"))
            {
                cancellationToken.ThrowIfCancellationRequested();

                var updatedCount = await transaction.ExecuteNonQueryAsync(
                    $"update {_reportTableName} set DeletedUtcTime = @DeletedUtcTime " +
                    "where ReportName = @ReportName and TimelinePublishKey = @TimelinePublishKey and DeletedUtcTime is null and Timestamp = @Timestamp",
                    new[]
                    {
                        DbQueryParameter.Create("DeletedUtcTime", DateTime.SpecifyKind(deletedUtcTime, DateTimeKind.Unspecified)),
                        DbQueryParameter.Create("ReportName", reportName),
                        DbQueryParameter.Create("TimelinePublishKey", timelinePublishKey),
                        DbQueryParameter.Create("Timestamp", timestamp?.Format())
                    }, cancellationToken).ConfigureAwait(false);
                // Zero rows means the row is already marked, is gone, or has a different
                // timestamp.
                if (updatedCount == 0)
                {
                    throw new DBConcurrencyException($"Report '{reportName}' of '{timelinePublishKey}' with timestamp '{timestamp?.Format()}' not marked for deletion.");
                }
            }
        }

        /// <summary>
        /// Removes only rows that are already marked for deletion, and only with the matching
        /// timestamp. A live row never matches this where clause.
        /// </summary>
        public async Task DeleteReportAsync(IDatabaseTransaction transaction, string reportName, string timelinePublishKey, RandomSequence timestamp, CancellationToken cancellationToken)
        {
            using (Profiler.Task("SqlReportingDatabase.DeleteReport"))
            {
                cancellationToken.ThrowIfCancellationRequested();

                var deletedCount = await transaction.ExecuteNonQueryAsync(
                    $"delete from {_reportTableName} " +
                    "where ReportName = @ReportName and TimelinePublishKey = @TimelinePublishKey and DeletedUtcTime is not null and Timestamp = @Timestamp",
                    new[]
                    {
                        DbQueryParameter.Create("ReportName", reportName),
                        DbQueryParameter.Create("TimelinePublishKey", timelinePublishKey),
                        DbQueryParameter.Create("Timestamp", timestamp?.Format())
                    }, cancellationToken).ConfigureAwait(false);
                if (deletedCount == 0)
                {
                    throw new DBConcurrencyException($"Report '{reportName}' of '{timelinePublishKey}' with timestamp '{timestamp?.Format()}' not deleted.");
                }
            }
        }

        /// <summary>
        /// Indexes follow ReportColumns: 0 id, 1 report name, 2 publish key, 3 timeline key, 4
        /// subscription key, 5 subscription position, 6 MinTime (null stays null), 7 timestamp.
        /// </summary>
        private static SqlReport CreateReport(object[] row)
        {
            return new SqlReport(row[0].AsInt32(), new Report(
                row[1].AsString(),
                row[2].AsString(),
                row[3].AsString(),
                row[4].AsString(),
                RandomSequence.Parse(row[5].AsString()),
                row[6].IsNull() ? (DateTime?)null : row[6].AsDateTime(),
                RandomSequence.Parse(row[7].AsString())));
        }
    }
}
