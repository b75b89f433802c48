/*
 * Mutable shape of a stored list of report groups: its type, key and lookup hash, name and color,
 * the ids of its groups, and a change id.
 */
using System.Dynamic;

namespace Shared.Storage.Reporting
{
    public class ReportGroupList
    {
        public int GroupListId { get; set; }
        /// <summary>
        /// Holds a ReportGroupType value as its byte.
        /// </summary>
        public byte ReportGroupType { get; set; }
        public string KeyHash { get; set; }
        public string Key { get; set; }
        public string Name { get; set; }
        public string Color { get; set; }
        public bool? IsBillable { get; set; }
        public int? CommonId { get; set; }
        /// <summary>The groups of the list, in display order.</summary>
        public int[] GroupIds { get; set; }
        public string SourceId { get; set; }
        public RandomSequence CurrentChangeId { get; set; }
        public ExpandoObject Other { get; set; }
    }
}
