/*
 * Mutable shape of a stored report folder: its identity, name and color, a change id and a bag of
 * further values.
 */
using System.Dynamic;

namespace Shared.Storage.Reporting
{
    public class ReportFolder
    {
        public int FolderId { get; set; }
        public string Key { get; set; }
        public string Name { get; set; }
        public string Color { get; set; }
        public string SourceId { get; set; }
        public RandomSequence CurrentChangeId { get; set; }
        public ExpandoObject Other { get; set; }
    }
}
