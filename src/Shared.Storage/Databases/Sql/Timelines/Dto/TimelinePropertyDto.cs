/*
 * Stores one named timeline property per row, with its value, public flag and update time, keyed
 * by timeline key. The timeline key exists only in the row and is dropped when the
 * TimelineProperty is rebuilt.
 */
using System;
using Shared.Storage.Timelines;

namespace Shared.Storage.Databases.Sql.Timelines.Dto
{
    public class TimelinePropertyDto
    {
        public string TimelineKey { get; set; }
        public DateTime UpdatedUtcTime { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
        public bool IsPublic { get; set; }

        /// <summary>The document id: one property per timeline and property name.</summary>
        public static string FormatId(string timelineKey, string propertyName)
        {
            // Joins the two parts with "/": timeline "t1" and property "Color" give "t1/Color".
            return timelineKey + "/" + propertyName;
        }

        /// <summary>
        /// Builds the id from the row's own key and name, so it matches the static form for the
        /// same pair.
        /// </summary>
        public string FormatId()
        {
            return FormatId(TimelineKey, Name);
        }

        public static TimelinePropertyDto CreateFrom(string timelineKey, TimelineProperty property)
        {
            return new TimelinePropertyDto
            {
                TimelineKey = timelineKey,
                UpdatedUtcTime = property.UpdatedUtcTime,
                Name = property.Name,
                Value = property.Value,
                IsPublic = property.IsPublic
            };
        }

        public TimelineProperty CreateTimelineProperty()
        {
            return new TimelineProperty(Name, Value, UpdatedUtcTime, IsPublic);
        }
    }
}
