/*
 * Immutable per-hour total set once by the constructor: the publish key of a timeline, the hour
 * and the number of seconds counted in it.
 */
using Oblatix.ManicTime.Shared;

namespace Shared.Storage.Representations
{
    public class TimelineHourDbView
    {
        public string TimelinePublishKey { get; }
        public Hour Hour { get; }
        public int TotalSeconds { get; }

        public TimelineHourDbView(string timelinePublishKey, Hour hour, int totalSeconds)
        {
            TimelinePublishKey = timelinePublishKey;
            Hour = hour;
            TotalSeconds = totalSeconds;
        }
    }
}
