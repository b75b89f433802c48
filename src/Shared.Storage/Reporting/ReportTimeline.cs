/*
 * Mutable shape of a timeline as stored for reporting: its key and publish key, name, schema and
 * base schema with versions, owner, environment and further values.
 */
using System;
using System.Dynamic;

namespace Shared.Storage.Reporting
{
    public class ReportTimeline
    {
        public string TimelineKey { get; set; }
        public string PublishKey { get; set; }
        public string Name { get; set; }
        public string SchemaName { get; set; }
        public Version SchemaVersion { get; set; }
        public string BaseSchemaName { get; set; }
        public Version BaseSchemaVersion { get; set; }
        public int OwnerId { get; set; }
        public string EnvironmentId { get; set; }
        public ExpandoObject Other { get; set; }
    }
}
