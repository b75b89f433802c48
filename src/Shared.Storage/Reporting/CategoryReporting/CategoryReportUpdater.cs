/*
 * Keeps the stored category report in step with the in-memory category and category group caches
 * by writing only the differences. It keeps a local copy of the report's rows, keyed by category
 * id and by group key, together with the report timestamp. That copy is reloaded from the database
 * when the timestamp is unknown, or when more than a minute has passed and the stored timestamp
 * has changed. UpdateAsync sorts items into new, changed and gone by comparing timestamps, and
 * after a successful write it replaces the copy with the current state. A failed write clears the
 * copy so that the next call reloads it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Profiling;
using Shared.Storage.Categories;
using Shared.Storage.Categories.Caching;

namespace Shared.Storage.Reporting.CategoryReporting
{
    /// <summary>Brings the category report in line with the categories and category groups of their caches.</summary>
    public class CategoryReportUpdater
    {
        private readonly ICategoryReportDatabase _categoryReportDatabase;
        private readonly CategoryCache _categoryCache;
        private readonly CategoryGroupCache _categoryGroupCache;
        /// <summary>
        /// Report timestamp as last read or returned by a write; null means unknown or no report,
        /// and it forces a reread on the next UpdateAsync.
        /// </summary>
        private RandomSequence _reportTimestamp;
        /// <summary>
        /// Rows this instance believes the report holds, keyed by CategoryId; only their Timestamp
        /// is used when diffing.
        /// </summary>
        private Dictionary<int, ReportCategory> _reportCategoryCache;
        /// <summary>
        /// Group rows this instance believes the report holds, keyed by CategoryGroupKey; only
        /// their Timestamp is used when diffing.
        /// </summary>
        private Dictionary<CategoryGroupKey, ReportCategoryGroup> _reportCategoryGroupCache;
        /// <summary>
        /// Time since the stored timestamp was last read; it starts in the constructor and restarts
        /// on each refresh.
        /// </summary>
        private readonly Stopwatch _reportRefreshStopwatch;

        public CategoryReportUpdater(
            ICategoryReportDatabase categoryReportDatabase,
            CategoryCache categoryCache,
            CategoryGroupCache categoryGroupCache)
        {
            _categoryReportDatabase = categoryReportDatabase;
            _categoryCache = categoryCache;
            _categoryGroupCache = categoryGroupCache;
            _reportCategoryCache = new Dictionary<int, ReportCategory>();
            _reportCategoryGroupCache = new Dictionary<CategoryGroupKey, ReportCategoryGroup>();
            _reportRefreshStopwatch = Stopwatch.StartNew();
        }

        public async Task UpdateAsync(CancellationToken cancellationToken)
        {
            using (Profiler.Task("CategoryReportUpdater.Update"))
            {
                // Read once, so every diff below works on the same array.
                var currentCategories = _categoryCache.Categories;
                var currentCategoryIds = new HashSet<int>(currentCategories.Select(c => c.CategoryId));
                // The report does not cascade: a group is reported only while its category is, so the groups of a deleted category are deleted with it.
                var currentCategoryGroups = _categoryGroupCache.CategoryGroups.Where(g => currentCategoryIds.Contains(g.CategoryId)).ToArray();
                // The first call always rereads because the timestamp starts null; after that, a
                // call 90 seconds after the last refresh rereads and one at 30 seconds does not.
                if (_reportTimestamp == null || _reportRefreshStopwatch.Elapsed > TimeSpan.FromMinutes(1))
                {
                    await RefreshReportTimestampFromDbAsync(cancellationToken).ConfigureAwait(false);
                }

                // Skips the write when counts match and every current item has a cached entry with
                // an equal timestamp; a missing entry yields a null timestamp and fails Equals.
                // Equal counts with every current key found leave no cached key outside the
                // current set, so there is nothing to delete either.
                if (_reportTimestamp != null
                    && currentCategories.Length == _reportCategoryCache.Count && currentCategories.All(c => Equals(c.Timestamp, _reportCategoryCache.GetValueOrDefault(c.CategoryId)?.Timestamp))
                    && currentCategoryGroups.Length == _reportCategoryGroupCache.Count && currentCategoryGroups.All(g => Equals(g.Timestamp, _reportCategoryGroupCache.GetValueOrDefault(g.CategoryGroupKey)?.Timestamp)))
                {
                    return;
                }

                // New: current categories whose id has no cached row, turned into report rows with
                // an empty Other.
                var createCategories = currentCategories.Where(c => !_reportCategoryCache.ContainsKey(c.CategoryId)).Select(CreateReportCategory).ToArray();
                // Changed: cached rows whose Timestamp differs from the category's; only Timestamp
                // is compared, so an item counts as changed exactly when the timestamps differ.
                var updateCategories = currentCategories.Select(c => new { Category = c, ReportCategory = _reportCategoryCache.GetValueOrDefault(c.CategoryId) })
                    .Where(x => x.ReportCategory != null && !Equals(x.ReportCategory.Timestamp, x.Category.Timestamp)).Select(x => CreateReportCategory(x.Category))
                    .ToArray();
                // Gone: cached ids that no current category has.
                var deleteCategories = _reportCategoryCache.Values.Where(c1 => currentCategories.All(c2 => c2.CategoryId != c1.CategoryId)).Select(c => c.CategoryId).ToArray();

                // Groups are split into new, changed and gone the same way, matched by
                // CategoryGroupKey.
                var createCategoryGroups = currentCategoryGroups.Where(g => !_reportCategoryGroupCache.ContainsKey(g.CategoryGroupKey)).Select(CreateReportCategoryGroup).ToArray();
                var updateCategoryGroups = currentCategoryGroups.Select(g => new { CategoryGroup = g, ReportCategoryGroup = _reportCategoryGroupCache.GetValueOrDefault(g.CategoryGroupKey) })
                    .Where(x => x.ReportCategoryGroup != null && !Equals(x.ReportCategoryGroup.Timestamp, x.CategoryGroup.Timestamp)).Select(x => CreateReportCategoryGroup(x.CategoryGroup))
                    .ToArray();
                var deleteCategoryGroups = _reportCategoryGroupCache.Values.Where(g1 => currentCategoryGroups.All(g2 => !Equals(g2.CategoryGroupKey, g1.CategoryGroupKey))).Select(g => g.CategoryGroupKey).ToArray();

                // The last known timestamp goes with the changes, and the database returns the
                // timestamp to keep for the next call.
                var update = new CategoryReportUpdate(
                    _reportTimestamp,
                    createCategories,
                    updateCategories,
                    deleteCategories,
                    createCategoryGroups,
                    updateCategoryGroups,
                    deleteCategoryGroups);

                try
                {
                    _reportTimestamp = await _categoryReportDatabase.UpdateReportAsync(update, cancellationToken).ConfigureAwait(false);
                    // Rebuilt from the current items rather than patched, so the cache matches
                    // exactly what was just written.
                    _reportCategoryCache = currentCategories.Select(CreateReportCategory).ToDictionary(c => c.CategoryId);
                    _reportCategoryGroupCache = currentCategoryGroups.Select(CreateReportCategoryGroup).ToDictionary(g => g.CategoryGroupKey);
                }
                catch (Exception)
                {
                    // After a failed write the stored state is unknown; a null timestamp makes the
                    // next UpdateAsync reload from the database before diffing.
                    _reportTimestamp = null;
                    _reportCategoryCache = new Dictionary<int, ReportCategory>();
                    _reportCategoryGroupCache = new Dictionary<CategoryGroupKey, ReportCategoryGroup>();

                    throw;
                }
            }
        }

        /// <summary>
        /// Reads the timestamp from the database, not the cached one, and deletes the report with
        /// it; when no report is stored it returns without touching local state.
        /// </summary>
        public async Task DeleteAsync(CancellationToken cancellationToken)
        {
            using (Profiler.Task("CategoryReportUpdater.Delete"))
            {
                var timestamp = await _categoryReportDatabase.GetReportTimestampAsync(cancellationToken).ConfigureAwait(false);
                if (timestamp == null)
                {
                    return;
                }

                await _categoryReportDatabase.DeleteReportAsync(timestamp, cancellationToken).ConfigureAwait(false);
                // Local state is cleared only after the delete completes, so if DeleteReportAsync
                // throws, the cached copy stays as it was.
                _reportTimestamp = null;
                _reportCategoryCache = new Dictionary<int, ReportCategory>();
                _reportCategoryGroupCache = new Dictionary<CategoryGroupKey, ReportCategoryGroup>();
            }
        }

        /// <summary>
        /// Reloads both row caches only when the stored timestamp differs from the cached one, so
        /// an unchanged report costs a single query; a null stored timestamp empties the caches
        /// without querying rows.
        /// </summary>
        private async Task RefreshReportTimestampFromDbAsync(CancellationToken cancellationToken)
        {
            var dbTimestamp = await _categoryReportDatabase.GetReportTimestampAsync(cancellationToken).ConfigureAwait(false);
            // Equals handles null on either side, so null versus null counts as unchanged and
            // leaves the caches alone.
            if (!Equals(dbTimestamp, _reportTimestamp))
            {
                _reportTimestamp = dbTimestamp;
                if (_reportTimestamp == null)
                {
                    _reportCategoryCache = new Dictionary<int, ReportCategory>();
                    _reportCategoryGroupCache = new Dictionary<CategoryGroupKey, ReportCategoryGroup>();
                }
                else
                {
                    _reportCategoryCache = (await _categoryReportDatabase.GetCategoriesAsync(cancellationToken).ConfigureAwait(false)).ToDictionary(c => c.CategoryId);
                    _reportCategoryGroupCache = (await _categoryReportDatabase.GetCategoryGroupsAsync(cancellationToken).ConfigureAwait(false)).ToDictionary(g => g.CategoryGroupKey);
                }
            }

            // Restarted even when nothing changed, which pushes the next reread at least a minute
            // away.
            _reportRefreshStopwatch.Restart();
        }

        /// <summary>
        /// Copies the fields the report stores; Other starts as an empty dictionary, which is what
        /// create and update then write to the Other column.
        /// </summary>
        private ReportCategory CreateReportCategory(Category category)
        {
            return new ReportCategory
            {
                CategoryId = category.CategoryId,
                Name = category.Name,
                UpdatedUtcTime = category.UpdatedUtcTime,
                Timestamp = category.Timestamp,
                Other = new Dictionary<string, string>(),
            };
        }

        /// <summary>
        /// Same copy for groups, with the same empty Other.
        /// </summary>
        private ReportCategoryGroup CreateReportCategoryGroup(CategoryGroup categoryGroup)
        {
            return new ReportCategoryGroup
            {
                CategoryGroupKey = categoryGroup.CategoryGroupKey,
                CategoryId = categoryGroup.CategoryId,
                Key = categoryGroup.Key,
                Name = categoryGroup.Name,
                GroupType = categoryGroup.GroupType,
                UpdatedUtcTime = categoryGroup.UpdatedUtcTime,
                Timestamp = categoryGroup.Timestamp,
                Other = new Dictionary<string, string>(),
            };
        }
    }
}
