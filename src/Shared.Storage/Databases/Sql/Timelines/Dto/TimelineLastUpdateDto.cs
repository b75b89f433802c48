/*
 * Holds a timeline's last update time in a row of its own, keyed by timeline key.
 * TimelineDto.CreateTimeline turns it back into a TimelineLastUpdate, or into null when null is
 * passed.
 */
using System;
using Shared.Storage.Timelines;

namespace Shared.Storage.Databases.Sql.Timelines.Dto
{
    public class TimelineLastUpdateDto
    {
        public string TimelineKey { get; set; }
        public DateTime UpdatedUtcTime { get; set; }

        public static TimelineLastUpdateDto CreateFrom(string timelineKey, TimelineLastUpdate lastUpdate)
        {
            return new TimelineLastUpdateDto
            {
                TimelineKey = timelineKey,
                UpdatedUtcTime = lastUpdate.UpdatedUtcTime
            };
        }

        public TimelineLastUpdate CreateTimelineLastUpdate()
        {
            return new TimelineLastUpdate(UpdatedUtcTime);
        }
    }
}
