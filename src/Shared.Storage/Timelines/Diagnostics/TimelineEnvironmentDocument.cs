/*
 * Serializable form of a TimelineEnvironment: the RandomSequence timestamp is held as its
 * formatted string, and the other fields are copied unchanged. CreateFrom converts entity to
 * document, and CreateTimelineEnvironment converts back.
 */
using System;
using Oblatix.ManicTime.Shared.SystemInformation;

namespace Shared.Storage.Timelines.Diagnostics
{
    public class TimelineEnvironmentDocument
    {
        public string DeviceDisplayName { get; set; }
        public DateTime UpdatedUtcTime { get; set; }

        /// <summary>
        /// Null when the entity has no timestamp yet.
        /// </summary>
        public string Timestamp { get; set; }
        public SystemEnvironment Environment { get; set; }

        public static TimelineEnvironmentDocument CreateFrom(TimelineEnvironment timelineEnvironment)
        {
            if (timelineEnvironment == null)
            {
                return null;
            }

            return new TimelineEnvironmentDocument
            {
                DeviceDisplayName = timelineEnvironment.DeviceDisplayName,
                UpdatedUtcTime = timelineEnvironment.UpdatedUtcTime,
                Timestamp = timelineEnvironment.Timestamp?.Format(),
                Environment = timelineEnvironment.Environment
            };
        }
    }
}
