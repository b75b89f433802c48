/*
 * Stores the category report in SQL as a report document holding the timestamp, plus Category and
 * CategoryGroup tables whose SQL comes from the provider. Each read opens its own connection.
 * UpdateReportAsync saves the document and applies every part of a CategoryReportUpdate in one
 * transaction, which is committed only after all steps succeed, and returns the timestamp from the
 * document save. Every write path converts values the same way: UpdatedUtcTime loses its Kind,
 * Timestamp is formatted as text and Other is serialized as JSON. The read paths reverse this by
 * column position.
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
using Shared.Storage.Categories;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;
using Shared.Storage.DocumentDb;
using Shared.Storage.Reporting.Sql;

namespace Shared.Storage.Reporting.CategoryReporting.Sql
{
    public class SqlCategoryReportDatabase : ICategoryReportDatabase
    {
        /// <summary>
        /// Report document keyed by the type name "CategoryReport" and the given report name; it
        /// holds the timestamp that UpdateReportAsync and DeleteReportAsync pass along.
        /// </summary>
        private readonly SqlReportDocument<CategoryReportDto> _reportDocument;
        private readonly ISqlCategoryReportDatabaseProvider _databaseProvider;
        /// <summary>
        /// Source of connections for reads and of transactions for writes.
        /// </summary>
        private readonly ISqlDatabase _database;

        public SqlCategoryReportDatabase(string reportName, ISqlDatabase database, ISqlCategoryReportDatabaseProvider databaseProvider, SqlDocumentDatabase documentDatabase)
        {
            _reportDocument = new SqlReportDocument<CategoryReportDto>("CategoryReport", reportName, documentDatabase);
            _databaseProvider = databaseProvider;
            _database = database;
        }

        public async Task<RandomSequence> GetReportTimestampAsync(CancellationToken cancellationToken)
        {
            using (Profiler.Task("CategoryReport.GetReport"))
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                return await _reportDocument.GetTimestampAsync(connection, cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task<RandomSequence> UpdateReportAsync(CategoryReportUpdate update, CancellationToken cancellationToken)
        {
            using (Profiler.Task("CategoryReport.Update"))
            using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                // The document is saved first with update.Timestamp, which yields the timestamp to
                // return; if the save throws, no row statement has run and nothing is committed.
                var timestamp = await _reportDocument.SaveAsync(transaction, update.Timestamp, cancellationToken).ConfigureAwait(false);

                // Deletes run first with groups before categories, then updates with categories
                // before groups, then creates with categories before groups; an empty list skips
                // its step, so no statement is sent for it.
                if (update.DeleteCategoryGroups.Any())
                {
                    await DeleteCategoryGroupsAsync(transaction, update.DeleteCategoryGroups, cancellationToken).ConfigureAwait(false);
                }

                // Every array in the update must be non-null, because Any throws
                // ArgumentNullException on a null source.
                if (update.DeleteCategories.Any())
                {
                    await DeleteCategoriesAsync(transaction, update.DeleteCategories, cancellationToken).ConfigureAwait(false);
                }

                if (update.UpdateCategories.Any())
                {
                    await UpdateCategoriesAsync(transaction, update.UpdateCategories, cancellationToken).ConfigureAwait(false);
                }

                if (update.UpdateCategoryGroups.Any())
                {
                    await UpdateCategoryGroupsAsync(transaction, update.UpdateCategoryGroups, cancellationToken).ConfigureAwait(false);
                }

                if (update.CreateCategories.Any())
                {
                    await CreateCategoriesAsync(transaction, update.CreateCategories, cancellationToken).ConfigureAwait(false);
                }

                if (update.CreateCategoryGroups.Any())
                {
                    await CreateCategoryGroupsAsync(transaction, update.CreateCategoryGroups, cancellationToken).ConfigureAwait(false);
                }

                // Reached only after all steps succeed; an exception from any step leaves the
                // transaction uncommitted and no timestamp is returned.
                transaction.Commit();

                return timestamp;
            }
        }

        /// <summary>
        /// Removes the report document and every category and group row in one transaction; the
        /// timestamp goes to the document delete, and the rows are cleared with unconditional
        /// deletes.
        /// </summary>
        public async Task DeleteReportAsync(RandomSequence timestamp, CancellationToken cancellationToken)
        {
            using (Profiler.Task("CategoryReport.Delete"))
            using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                await _reportDocument.DeleteAsync(transaction, timestamp, cancellationToken).ConfigureAwait(false);

                // Cancellation is checked between statements, so a cancelled call stops before
                // Commit.
                cancellationToken.ThrowIfCancellationRequested();
                await transaction.ExecuteNonQueryAsync(_databaseProvider.DeleteAllCategoryGroupsSql(), cancellationToken).ConfigureAwait(false);

                cancellationToken.ThrowIfCancellationRequested();
                await transaction.ExecuteNonQueryAsync(_databaseProvider.DeleteAllCategoriesSql(), cancellationToken).ConfigureAwait(false);

                transaction.Commit();
            }
        }

        /// <summary>
        /// Reads every category row and maps columns by position in the order GetAllCategoriesSql
        /// selects them.
        /// </summary>
        public async Task<ReportCategory[]> GetCategoriesAsync(CancellationToken cancellationToken)
        {
            using (Profiler.Task("CategoryReport.GetCategories"))
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                // ToArray runs inside the using block, so all rows are read before the connection
                // is disposed.
                return connection.EnumerateValues(_databaseProvider.GetAllCategoriesSql())
                    .Select(r => new ReportCategory
                    {
                        CategoryId = r[0].AsInt32(),
                        Name = r[1].AsString(),
                        UpdatedUtcTime = r[2].AsUtcDateTime(),
                        Timestamp = RandomSequence.Parse(r[3].AsString()),
                        Other = JsonConvert.DeserializeObject<Dictionary<string, string>>(r[4].AsString())
                    })
                    .ToArray();
            }
        }

        /// <summary>
        /// Reads every group row the same way, rebuilding the key from its first two columns.
        /// </summary>
        public async Task<ReportCategoryGroup[]> GetCategoryGroupsAsync(CancellationToken cancellationToken)
        {
            using (Profiler.Task("CategoryReport.GetCategoryGroups"))
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                return connection.EnumerateValues(_databaseProvider.GetAllCategoryGroupsSql())
                    .Select(r => new ReportCategoryGroup
                    {
                        CategoryGroupKey = new CategoryGroupKey(r[0].AsString(), r[1].AsString()),
                        CategoryId = r[2].AsInt32(),
                        Key = r[3].AsString(),
                        Name = r[4].AsString(),
                        GroupType = (ReportGroupType)r[5].AsByte(),
                        UpdatedUtcTime = r[6].AsUtcDateTime(),
                        Timestamp = RandomSequence.Parse(r[7].AsString()),
                        Other = JsonConvert.DeserializeObject<Dictionary<string, string>>(r[8].AsString())
                    })
                    .ToArray();
            }
        }

        /// <summary>
        /// Inserts all categories with one InsertRowsAsync call; values are positional and follow
        /// CategoryTable's columns: id, name, time, timestamp, JSON.
        /// </summary>
        private async Task CreateCategoriesAsync(IDatabaseTransaction transaction, ReportCategory[] categories, CancellationToken cancellationToken)
        {
            using (Profiler.Task("CategoryReport.CreateCategories"))
            {
                cancellationToken.ThrowIfCancellationRequested();

                // SpecifyKind changes only the Kind flag, not the clock value, so the UTC time is
                // stored without a zone marker, and AsUtcDateTime restores it on read.
                var rows = categories.Select(c => DbRow.Create(c.CategoryId, c.Name, DateTime.SpecifyKind(c.UpdatedUtcTime, DateTimeKind.Unspecified), c.Timestamp.Format(),
                    JsonConvert.SerializeObject(c.Other, JsonSettings.Default))).ToArray();
                await transaction.InsertRowsAsync(_databaseProvider.CategoryTable, rows, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Inserts groups the same way, with the key split into TimelineType and KeyHash first to
        /// follow CategoryGroupTable's column order.
        /// </summary>
        private async Task CreateCategoryGroupsAsync(IDatabaseTransaction transaction, ReportCategoryGroup[] categoryGroups, CancellationToken cancellationToken)
        {
            using (Profiler.Task("CategoryReport.CreateCategoryGroups"))
            {
                cancellationToken.ThrowIfCancellationRequested();

                var rows = categoryGroups.Select(g => DbRow.Create(g.CategoryGroupKey.TimelineType, g.CategoryGroupKey.GroupKeyHash, g.CategoryId, g.Key, g.Name, (byte)g.GroupType,
                    DateTime.SpecifyKind(g.UpdatedUtcTime, DateTimeKind.Unspecified), g.Timestamp.Format(), JsonConvert.SerializeObject(g.Other, JsonSettings.Default))).ToArray();
                await transaction.InsertRowsAsync(_databaseProvider.CategoryGroupTable, rows, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Updates one category per statement and checks cancellation before each one.
        /// </summary>
        private async Task UpdateCategoriesAsync(IDatabaseTransaction transaction, ReportCategory[] categories, CancellationToken cancellationToken)
        {
            using (Profiler.Task("CategoryReport.UpdateCategories"))
            {
                foreach (var category in categories)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // Parameter names match the @ placeholders in UpdateCategorySql.
                    var updatedCount = await transaction.ExecuteNonQueryAsync(_databaseProvider.UpdateCategorySql(),
                        new[]
                        {
                            DbQueryParameter.Create("CategoryId", category.CategoryId),
                            DbQueryParameter.Create("Name", category.Name),
                            DbQueryParameter.Create("UpdatedUtcTime", DateTime.SpecifyKind(category.UpdatedUtcTime, DateTimeKind.Unspecified)),
                            DbQueryParameter.Create("Timestamp", category.Timestamp.Format()),
                            DbQueryParameter.Create("Other", JsonConvert.SerializeObject(category.Other, JsonSettings.Default))
                        }, cancellationToken).ConfigureAwait(false);
                    // CategoryId is the primary key, so the count is 0 or 1; 0 means the row is
                    // missing, and the exception ends the transaction before commit.
                    if (updatedCount != 1)
                    {
                        throw new DBConcurrencyException($"Category '{category.CategoryId}' not updated.");
                    }
                }
            }
        }

        /// <summary>
        /// Per-row update keyed by the TimelineType and KeyHash pair; CategoryId is among the
        /// columns set, so a group's category can change.
        /// </summary>
        private async Task UpdateCategoryGroupsAsync(IDatabaseTransaction transaction, ReportCategoryGroup[] categoryGroups, CancellationToken cancellationToken)
        {
            using (Profiler.Task("CategoryReport.UpdateCategoryGroups"))
            {
                foreach (var categoryGroup in categoryGroups)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    var updatedCount = await transaction.ExecuteNonQueryAsync(_databaseProvider.UpdateCategoryGroupSql(),
                        new[]
                        {
                            DbQueryParameter.Create("TimelineType", categoryGroup.CategoryGroupKey.TimelineType),
                            DbQueryParameter.Create("KeyHash", categoryGroup.CategoryGroupKey.GroupKeyHash),
                            DbQueryParameter.Create("CategoryId", categoryGroup.CategoryId),
                            DbQueryParameter.Create("Key", categoryGroup.Key),
                            DbQueryParameter.Create("Name", categoryGroup.Name),
                            DbQueryParameter.Create("GroupType", (byte)categoryGroup.GroupType),
                            DbQueryParameter.Create("UpdatedUtcTime", DateTime.SpecifyKind(categoryGroup.UpdatedUtcTime, DateTimeKind.Unspecified)),
                            DbQueryParameter.Create("Timestamp", categoryGroup.Timestamp.Format()),
                            DbQueryParameter.Create("Other", JsonConvert.SerializeObject(categoryGroup.Other, JsonSettings.Default))
                        }, cancellationToken).ConfigureAwait(false);
                    // The key pair is the primary key, so anything but 1 means the row is missing,
                    // and the exception ends the transaction before commit.
                    if (updatedCount != 1)
                    {
                        throw new DBConcurrencyException($"Category group '{categoryGroup.CategoryGroupKey.Format()}' not updated.");
                    }
                }
            }
        }

        private async Task DeleteCategoriesAsync(IDatabaseTransaction transaction, int[] categories, CancellationToken cancellationToken)
        {
            using (Profiler.Task("CategoryReport.DeleteCategories"))
            {
                foreach (var batch in categories.Batch(100))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // The index restarts at 0 in each batch, so names repeat across statements but
                    // are unique within one.
                    var parameters = batch.Select((id, i) => DbQueryParameter.Create("CategoryId" + i, id)).ToArray();

                    await transaction.ExecuteNonQueryAsync(
                            _databaseProvider.DeleteCategoriesSql(parameters.Select(p => p.Name)),
                            parameters,
                            cancellationToken)
                        .ConfigureAwait(false);
                }
            }
        }

        private async Task DeleteCategoryGroupsAsync(IDatabaseTransaction transaction, CategoryGroupKey[] categoryGroups, CancellationToken cancellationToken)
        {
            using (Profiler.Task("CategoryReport.DeleteCategoryGroups"))
            {
                foreach (var batch in categoryGroups.Batch(100))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // Names are built first so the SQL and the bound values below share them.
                    var keyParameters = batch.Select((k, i) => ("TimelineType" + i, "KeyHash" + i)).ToArray();
                    // The index from SelectMany's selector is the key's position in the batch,
                    // matching keyParameters[i].
                    var parameters = batch.SelectMany((k, i) => new[]
                        {
                            DbQueryParameter.Create(keyParameters[i].Item1, k.TimelineType),
                            DbQueryParameter.Create(keyParameters[i].Item2, k.GroupKeyHash)
                        })
                        .ToArray();

                    await transaction.ExecuteNonQueryAsync(
                            _databaseProvider.DeleteCategoryGroupsSql(keyParameters),
                            parameters,
                            cancellationToken)
                        .ConfigureAwait(false);
                }
            }
        }
    }
}
