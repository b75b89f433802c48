/*
 * Immutable record of one event in a timeline's history: the timeline and publish keys, an event
 * type with free-form details, the environment the event happened in, and its creation time.
 * TimelineCreated and TimelineDeleted are empty classes with no members.
 */
using System;
using System.Dynamic;
using Oblatix.ManicTime.Shared.SystemInformation;

namespace Shared.Storage.Timelines.Diagnostics
{
    public class TimelineCreated
    {
        public TimelineCreated()
        {
        }
    }

    public class TimelineDeleted
    {
        public TimelineDeleted()
        {
        }
    }

    public class TimelineHistoryEntry
    {
        public int TimelineHistoryEntryId { get; }

        public string TimelineKey { get; }

        public string TimelinePublishKey { get; }

        public string EventType { get; }

        /// <summary>
        /// An ExpandoObject, so the available detail members are decided when the entry is created,
        /// not by this type.
        /// </summary>
        public ExpandoObject EventDetails { get; }

        public SystemEnvironment Environment { get; }

        public DateTime CreatedUtcTime { get; }

        public TimelineHistoryEntry(int timelineHistoryEntryId, string timelineKey, string timelinePublishKey, string eventType, ExpandoObject eventDetails, SystemEnvironment environment, DateTime createdUtcTime)
        {
            TimelineHistoryEntryId = timelineHistoryEntryId;
            TimelineKey = timelineKey;
            TimelinePublishKey = timelinePublishKey;
            EventType = eventType;
            EventDetails = eventDetails;
            Environment = environment;
            CreatedUtcTime = createdUtcTime;
        }
    }
}
