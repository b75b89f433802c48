/*
 * Turns a Timeline into text and plain values for a diagnostics report. The schema name and
 * version, update protocol and timestamp become strings, and each change log is summarized by
 * DiagnosticsReportChangeLog.Create. Create returns null for a null timeline.
 */
using System;
using System.Linq;
using Shared.Storage.Timelines;

namespace Shared.Storage.Diagnostics
{
    public class DiagnosticsReportTimeline
    {
        private DiagnosticsReportTimeline(Timeline timeline)
        {
            TimelineKey = timeline.TimelineKey;
            PublishKey = timeline.PublishKey;
            Name = timeline.Name;
            OwnerId = timeline.OwnerId;
            EnvironmentId = timeline.EnvironmentId;
            // A null schema leaves both schema fields null, and a null Version gives a null
            // SchemaVersion.
            SchemaName = timeline.Schema?.Type.Name;
            SchemaVersion = timeline.Schema?.Type.Version?.ToString();
            SingleInstanceKey = timeline.SingleInstanceKey;
            UpdateProtocol = timeline.UpdateProtocol.Format();
            Timestamp = timeline.Timestamp?.Format();
            // Requires a non-null LastUpdate; a timeline without one makes the constructor throw
            // NullReferenceException.
            LastUpdatedUtcTime = timeline.LastUpdate.UpdatedUtcTime;
            PublicChangeLog = DiagnosticsReportChangeLog.Create(timeline.PublicChangeLog);
            PrivateChangeLog = DiagnosticsReportChangeLog.Create(timeline.PrivateChangeLog);
            // ToArray runs the mapping at once, so the report holds its own array of change log
            // summaries.
            UndoChangeLogs = timeline.UndoChangeLogs.Select(DiagnosticsReportChangeLog.Create).ToArray();
        }

        public static DiagnosticsReportTimeline Create(Timeline timeline)
        {
            return timeline == null ? null : new(timeline);
        }

        public string TimelineKey { get; }
        public string PublishKey { get; }
        public string Name { get; }
        public int OwnerId { get; }
        public string EnvironmentId { get; }
        public string SchemaName { get; }
        public string SchemaVersion { get; }
        public string SingleInstanceKey { get; }
        public string UpdateProtocol { get; }
        public string Timestamp { get; }
        public DateTime LastUpdatedUtcTime { get; }
        public DiagnosticsReportChangeLog PublicChangeLog { get; }
        public DiagnosticsReportChangeLog PrivateChangeLog { get; }
        public DiagnosticsReportChangeLog[] UndoChangeLogs { get; }
    }
}
