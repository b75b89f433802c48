/*
 * One category group report row; CategoryGroupKey is its primary key and is stored as TimelineType
 * and KeyHash, CategoryId links it to a category, and GroupType is stored as a byte.
 */
using System;
using System.Collections.Generic;
using Shared.Storage.Categories;

namespace Shared.Storage.Reporting.CategoryReporting
{
    public class ReportCategoryGroup
    {
        public CategoryGroupKey CategoryGroupKey { get; set; }
        public int CategoryId { get; set; }
        public string Key { get; set; }
        public string Name { get; set; }
        public ReportGroupType GroupType { get; set; }
        public DateTime UpdatedUtcTime { get; set; }
        public RandomSequence Timestamp { get; set; }
        public Dictionary<string, string> Other { get; set; }
    }
}
