/*
 * Carries one batch of changes for the category report: the report timestamp last known to the
 * sender, plus separate arrays of categories and category groups to create, update and delete.
 * CategoryReportUpdater builds it by diffing its caches. SqlCategoryReportDatabase applies it
 * within one transaction and passes Timestamp to the report document save.
 */
using Shared.Storage.Categories;

namespace Shared.Storage.Reporting.CategoryReporting
{
    public class CategoryReportUpdate
    {
        public RandomSequence Timestamp { get; }
        public ReportCategory[] CreateCategories { get; }
        public ReportCategory[] UpdateCategories { get; }
        /// <summary>
        /// Deletes need only keys: category ids here, and CategoryGroupKey values for groups below.
        /// </summary>
        public int[] DeleteCategories { get; }
        public ReportCategoryGroup[] CreateCategoryGroups { get; }
        public ReportCategoryGroup[] UpdateCategoryGroups { get; }
        public CategoryGroupKey[] DeleteCategoryGroups { get; }

        public CategoryReportUpdate(
            RandomSequence timestamp,
            ReportCategory[] createCategories,
            ReportCategory[] updateCategories,
            int[] deleteCategories,
            ReportCategoryGroup[] createCategoryGroups,
            ReportCategoryGroup[] updateCategoryGroups,
            CategoryGroupKey[] deleteCategoryGroups)
        {
            Timestamp = timestamp;
            CreateCategories = createCategories;
            UpdateCategories = updateCategories;
            DeleteCategories = deleteCategories;
            CreateCategoryGroups = createCategoryGroups;
            UpdateCategoryGroups = updateCategoryGroups;
            DeleteCategoryGroups = deleteCategoryGroups;
        }
    }
}
