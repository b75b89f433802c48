using System;
using System.Dynamic;
using System.Linq;
using System.Threading;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Newtonsoft.Json;
using Shared.Storage.Databases;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.DatabaseRegistry;
using Shared.Storage.DatabaseVersioning;

namespace Shared.Storage.DocumentDb.Sql
{
    public class SqlDocumentDbVersionUpdater_1_0_1_0 : ISqlDatabaseVersionUpdater
    {
        /// <summary>
        /// Name of the key column, spliced directly into the SQL text below.
        /// </summary>
        private readonly string _keyColumnName;

        public Version Version { get; } = new Version(1, 0, 1, 0);
        public bool ContainsPatch { get; } = true;

        public SqlDocumentDbVersionUpdater_1_0_1_0(string keyColumnName)
        {
            _keyColumnName = keyColumnName;
        }

        public DatabaseVersionRow Upgrade(IDatabaseQueryable queryable, DatabaseRegistryTable registryTable, string databaseName, DatabaseVersionRow latestVersionRow, SetDatabaseVersion setDatabaseVersion)
        {
            // Patch issues several statements, and requiring a transaction lets them be applied or
            // discarded together with the version record.
            if (!(queryable is IDatabaseTransaction))
                throw new ArgumentException("Queryable must be transactional.");

            Patch(queryable, databaseName);
            return setDatabaseVersion(queryable, databaseName, Version, null, null);
        }

        public void Patch(IDatabaseQueryable queryable, string databaseName)
        {
            var categoryRows = queryable.EnumerateValues(
                "select Id, " + _keyColumnName + ", UpdatedUtcTime, Content from Document where DocumentType = 'Category'")
                .Select(r => new
                {
                    Id = r[0].AsString(),
                    Key = r[1].AsString(),
                    UpdatedUtcTime = r[2].AsUtcDateTime(),
                    Content = JsonConvert.DeserializeObject<ExpandoObject>(r[3].AsString())
                }).ToArray();

            if (!categoryRows.Any())
                return;

            // Grouping ignores letter case, and within each group the rows are ordered newest
            // first by UpdatedUtcTime.
            foreach (var group in categoryRows.GroupBy(c => c.Key, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.OrderByDescending(c => c.UpdatedUtcTime).ToArray()))
            {
                // Example: 'Work' (id 5, newer) and 'WORK' (id 3) form one group. Id 5 is kept,
                // CategoryGroup rows with IndexValue 3 move to 5, and id 3 is deleted.
                var latest = group.Value.First();
                string[] duplicateIds = group.Value.Skip(1).Select(c => c.Id).ToArray();

                if (duplicateIds.Any())
                {
                    // Parameters are named DuplicateCategoryId0, DuplicateCategoryId1 and so on,
                    // and both statements below reuse them; repointing runs before the delete.
                    var duplicateCategoryIdParameters = duplicateIds.Select((id, i) => DbQueryParameter.Create("DuplicateCategoryId" + i, id)).ToArray();
                    string duplicateCategoryIds = string.Join(", ", duplicateCategoryIdParameters.Select(p => "@" + p.Name));

                    // Upgrade is synchronous, so each asynchronous call is waited on before the
                    // next one starts.
                    queryable.ExecuteNonQueryAsync(
                        "update Document set IndexValue = @CategoryId where DocumentType = 'CategoryGroup' and IndexValue in (" + duplicateCategoryIds + ")",
                        duplicateCategoryIdParameters.AppendItem(DbQueryParameter.Create("CategoryId", latest.Id)).ToArray(),
                        CancellationToken.None)
                        .Wait();

                    queryable.ExecuteNonQueryAsync(
                        "delete from Document where DocumentType = 'Category' and Id in (" + duplicateCategoryIds + ")",
                        duplicateCategoryIdParameters,
                        CancellationToken.None)
                        .Wait();
                }

                // Runs when the kept key is not all upper case, or when the content's name differs
                // from it ignoring case. Continuing the example, 'Work' triggers an update that
                // stores the key column as 'WORK' while name is set to 'Work'.
                if (latest.Key != latest.Key.ToUpperInvariant() || !latest.Key.Equals(latest.Content.GetValueOrDefault("name") as string, StringComparison.OrdinalIgnoreCase))
                {
                    latest.Content.AddOrUpdate("name", latest.Key);
                    queryable.ExecuteNonQueryAsync(
                        "update Document set " + _keyColumnName + " = @Key, Content = @Content where DocumentType = 'Category' and Id = @CategoryId",
                        new[]
                        {
                            DbQueryParameter.Create("CategoryId", latest.Id),
                            DbQueryParameter.Create("Key", latest.Key.ToUpperInvariant()),
                            DbQueryParameter.Create("Content", JsonConvert.SerializeObject(latest.Content))
                        },
                        CancellationToken.None)
                        .Wait();
                }
            }
        }
    }
}
