/*
 * Wraps one timeline history entry in a read-only object for diagnostics reports. The private
 * constructor copies the entry's id, timeline keys, event type, event details and creation time,
 * and the static Create method is the only way to build one.
 */
using System;
using System.Dynamic;
using Shared.Storage.Timelines.Diagnostics;

namespace Shared.Storage.Diagnostics
{
    public class DiagnosticsReportTimelineHistoryEntry
    {
        private DiagnosticsReportTimelineHistoryEntry(TimelineHistoryEntry entry)
        {
            TimelineHistoryEntryId = entry.TimelineHistoryEntryId;
            TimelineKey = entry.TimelineKey;
            TimelinePublishKey = entry.TimelinePublishKey;
            EventType = entry.EventType;
            EventDetails = entry.EventDetails;
            CreatedUtcTime = entry.CreatedUtcTime;
        }

        public static DiagnosticsReportTimelineHistoryEntry Create(TimelineHistoryEntry entry)
        {
            // A null entry gives null instead of throwing, so callers can pass an absent entry
            // straight through.
            return entry == null ? null : new(entry);
        }

        public int TimelineHistoryEntryId { get; }
        public string TimelineKey { get; }
        public string TimelinePublishKey { get; }
        public string EventType { get; }
        public ExpandoObject EventDetails { get; }
        public DateTime CreatedUtcTime { get; }
    }
}
