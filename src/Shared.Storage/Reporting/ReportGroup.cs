/*
 * Mutable shape of a stored report group: its type, key and lookup hash, name, color and icons in
 * two sizes, an optional folder and common group, and a change id.
 */
using System.Dynamic;

namespace Shared.Storage.Reporting
{
    public class ReportGroup
    {
        public int GroupId { get; set; }
        /// <summary>
        /// Holds a ReportGroupType value as its byte.
        /// </summary>
        public byte ReportGroupType { get; set; }
        /// <summary>
        /// Lookup hash; ReportHelper.CreateKeyHash gives one hash for keys that differ only in
        /// case.
        /// </summary>
        public string KeyHash { get; set; }
        public string Key { get; set; }
        public string Name { get; set; }
        public string Color { get; set; }
        public bool SkipColor { get; set; }
        public byte[] Icon16 { get; set; }
        public byte[] Icon32 { get; set; }
        public int? FolderId { get; set; }
        public string GroupType { get; set; }
        public bool? IsBillable { get; set; }
        public int? CommonId { get; set; }
        public string SourceId { get; set; }
        public RandomSequence CurrentChangeId { get; set; }
        public ExpandoObject Other { get; set; }
    }
}
