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

namespace Shared.Storage.Reporting.CategoryReporting.Sql
{
    public class SqlCategoryReportDatabase : ICategoryReportDatabase
    {
        private readonly string _publicReportName;
        private readonly ISqlCategoryReportDatabaseProvider _databaseProvider;
        private readonly SqlDocumentDatabase _documentDatabase;
        private readonly ISqlDatabase _database;

        public SqlCategoryReportDatabase(string reportName, ISqlDatabase database, ISqlCategoryReportDatabaseProvider databaseProvider, SqlDocumentDatabase documentDatabase)
        {
            _publicReportName = ReportNames.GetPublicName(reportName);
            _databaseProvider = databaseProvider;
            _documentDatabase = documentDatabase;
            _database = database;

            _documentDatabase.Configure(DocumentConfiguration.Create<CategoryReportDto>()
                .SetDocumentType("CategoryReport")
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
            using (Profiler.Task("CategoryReport.GetReport"))
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                var report = await _documentDatabase.GetAsync<CategoryReportDto>(connection, DocumentQuery.All.WithIds(_publicReportName), cancellationToken).ConfigureAwait(false);

                return report.Select(r => RandomSequence.Parse(r.Timestamp)).SingleOrDefault();
            }
        }

        public async Task<RandomSequence> UpdateReportAsync(CategoryReportUpdate update, CancellationToken cancellationToken)
        {
            using (Profiler.Task("CategoryReport.Update"))
            using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                var updatedReport = await UpdateReportAsync(transaction, update, cancellationToken).ConfigureAwait(false);

                if (update.DeleteCategoryGroups.Any())
                {
                    await DeleteCategoryGroupsAsync(transaction, update.DeleteCategoryGroups, cancellationToken).ConfigureAwait(false);
                }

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

                transaction.Commit();

                return RandomSequence.Parse(updatedReport.Timestamp);
            }
        }

        public async Task DeleteReportAsync(RandomSequence timestamp, CancellationToken cancellationToken)
        {
            using (Profiler.Task("CategoryReport.Delete"))
            using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                var deletedCount = await _documentDatabase.DeleteAsync<CategoryReportDto>(transaction, DocumentQuery.All.WithIds(_publicReportName).WithTimestamp(timestamp.Format()), cancellationToken).ConfigureAwait(false);
                if (deletedCount != 1)
                {
                    throw new DBConcurrencyException($"Category report '{_publicReportName}' not deleted.");
                }

                cancellationToken.ThrowIfCancellationRequested();
                await transaction.ExecuteNonQueryAsync(_databaseProvider.DeleteAllCategoryGroupsSql(), cancellationToken).ConfigureAwait(false);

                cancellationToken.ThrowIfCancellationRequested();
                await transaction.ExecuteNonQueryAsync(_databaseProvider.DeleteAllCategoriesSql(), cancellationToken).ConfigureAwait(false);

                transaction.Commit();
            }
        }

        public async Task<ReportCategory[]> GetCategoriesAsync(CancellationToken cancellationToken)
        {
            using (Profiler.Task("CategoryReport.GetCategories"))
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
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

        private async Task<CategoryReportDto> UpdateReportAsync(IDatabaseTransaction transaction, CategoryReportUpdate update, CancellationToken cancellationToken)
        {
            using (Profiler.Task("CategoryReport.UpdateReport"))
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (update.Timestamp == null)
                {
                    return await _documentDatabase.CreateAsync(transaction, new CategoryReportDto
                    {
                        ReportName = _publicReportName,
                    }, cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    var report = new CategoryReportDto
                    {
                        ReportName = _publicReportName,
                        Timestamp = update.Timestamp.Format(),
                    };

                    return await _documentDatabase.UpdateAsync(transaction, report, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        private async Task CreateCategoriesAsync(IDatabaseTransaction transaction, ReportCategory[] categories, CancellationToken cancellationToken)
        {
            using (Profiler.Task("CategoryReport.CreateCategories"))
            {
                cancellationToken.ThrowIfCancellationRequested();

                var rows = categories.Select(c => DbRow.Create(c.CategoryId, c.Name, DateTime.SpecifyKind(c.UpdatedUtcTime, DateTimeKind.Unspecified), c.Timestamp.Format(),
                    JsonConvert.SerializeObject(c.Other, JsonSettings.Default))).ToArray();
                await transaction.InsertRowsAsync(_databaseProvider.CategoryTable, rows, cancellationToken).ConfigureAwait(false);
            }
        }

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

        private async Task UpdateCategoriesAsync(IDatabaseTransaction transaction, ReportCategory[] categories, CancellationToken cancellationToken)
        {
            using (Profiler.Task("CategoryReport.UpdateCategories"))
            {
                foreach (var category in categories)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    var updatedCount = await transaction.ExecuteNonQueryAsync(_databaseProvider.UpdateCategorySql(),
                        new[]
                        {
                            DbQueryParameter.Create("CategoryId", category.CategoryId),
                            DbQueryParameter.Create("Name", category.Name),
                            DbQueryParameter.Create("UpdatedUtcTime", DateTime.SpecifyKind(category.UpdatedUtcTime, DateTimeKind.Unspecified)),
                            DbQueryParameter.Create("Timestamp", category.Timestamp.Format()),
                            DbQueryParameter.Create("Other", JsonConvert.SerializeObject(category.Other, JsonSettings.Default))
                        }, cancellationToken).ConfigureAwait(false);
                    if (updatedCount != 1)
                    {
                        throw new DBConcurrencyException($"Category '{category.CategoryId}' not updated.");
                    }
                }
            }
        }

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

                    var keyParameters = batch.Select((k, i) => ("TimelineType" + i, "KeyHash" + i)).ToArray();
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
