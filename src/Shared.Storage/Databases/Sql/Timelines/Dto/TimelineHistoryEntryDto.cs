/*
 * Copies a TimelineHistoryEntry to a storable row and back, field for field and without
 * conversion. The id, both keys, the event type, details, environment and creation time pass
 * through unchanged in both directions.
 */
using System;
using System.Dynamic;
using Oblatix.ManicTime.Shared.SystemInformation;
using Shared.Storage.Timelines.Diagnostics;

namespace Shared.Storage.Databases.Sql.Timelines.Dto
{
    public class TimelineHistoryEntryDto
    {
        public int TimelineHistoryEntryId { get; set; }
        public string TimelineKey { get; set; }
        public string TimelinePublishKey { get; set; }
        public string EventType { get; set; }
        /// <summary>
        /// EventDetails is a dynamic set of named values. It is carried as it is, not formatted to
        /// text like the sequence fields of the other rows.
        /// </summary>
        public ExpandoObject EventDetails { get; set; }
        public SystemEnvironment Environment { get; set; }
        public DateTime CreatedUtcTime { get; set; }

        public static TimelineHistoryEntryDto CreateFrom(TimelineHistoryEntry entry)
        {
            return new TimelineHistoryEntryDto
            {
                TimelineHistoryEntryId = entry.TimelineHistoryEntryId,
                TimelineKey = entry.TimelineKey,
                TimelinePublishKey = entry.TimelinePublishKey,
                EventType = entry.EventType,
                EventDetails = entry.EventDetails,
                Environment = entry.Environment,
                CreatedUtcTime = entry.CreatedUtcTime
            };
        }

        /// <summary>
        /// Passes the fields in the order the TimelineHistoryEntry constructor expects, keeping the
        /// stored id.
        /// </summary>
        public TimelineHistoryEntry CreateTimelineHistoryEntry()
        {
            return new TimelineHistoryEntry(
                TimelineHistoryEntryId,
                TimelineKey,
                TimelinePublishKey,
                EventType,
                EventDetails,
                Environment,
                CreatedUtcTime);
        }
    }
}
