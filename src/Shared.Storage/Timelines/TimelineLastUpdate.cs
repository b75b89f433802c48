/*
 * Wraps the UTC time of a timeline's last update as a value compared by that time.
 */
using System;

namespace Shared.Storage.Timelines
{
    public class TimelineLastUpdate : IEquatable<TimelineLastUpdate>
    {
        public DateTime UpdatedUtcTime { get; }

        public TimelineLastUpdate(DateTime updatedUtcTime)
        {
            UpdatedUtcTime = updatedUtcTime;
        }

        public bool Equals(TimelineLastUpdate other)
        {
            // DateTime equality compares ticks only, so two values with equal ticks but a
            // different Kind count as equal.
            return other != null && UpdatedUtcTime == other.UpdatedUtcTime;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as TimelineLastUpdate);
        }

        public override int GetHashCode()
        {
            return UpdatedUtcTime.GetHashCode();
        }
    }
}
