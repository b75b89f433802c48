/*
 * A named string value of a timeline with its update time and a public flag; Timeline keys its
 * properties by this name, so names must be unique within a timeline.
 */
using System;

namespace Shared.Storage.Timelines
{
    public class TimelineProperty
    {
        public string Name { get; }
        public string Value { get; }
        public DateTime UpdatedUtcTime { get; }
        public bool IsPublic { get; }

        public TimelineProperty(string name, string value, DateTime updatedUtcTime, bool isPublic)
        {
            Name = name;
            Value = value;
            UpdatedUtcTime = updatedUtcTime;
            IsPublic = isPublic;
        }
    }
}
