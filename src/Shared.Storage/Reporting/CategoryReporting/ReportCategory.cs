/*
 * One category report row, matching the Category table's columns; Timestamp marks changes and
 * Other is stored as JSON.
 */
using System;
using System.Collections.Generic;

namespace Shared.Storage.Reporting.CategoryReporting
{
    public class ReportCategory
    {
        public int CategoryId { get; set; }
        public string Name { get; set; }
        public DateTime UpdatedUtcTime { get; set; }
        public RandomSequence Timestamp { get; set; }
        public Dictionary<string, string> Other { get; set; }
    }
}
