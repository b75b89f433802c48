/*
 * Models an activity span as local start and end sharing one offset, read from and written back to
 * entity field values. The extension reads "startTime" and "endTime" as DateTimeOffset or parsable
 * text, converts the end into the start's offset and builds the interval, which is null unless the
 * end is later. Equality compares all three parts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Shared.Storage.Timelines.ChangeLogs
{
    /// <summary>The local start and end of an activity, with the offset from UTC of both; stored as the "startTime" and "endTime" fields.</summary>
    public class ActivityTimeInterval : IEquatable<ActivityTimeInterval>
    {
        public DateTime StartLocal { get; }
        public DateTime EndLocal { get; }
        public TimeSpan Offset { get; }

        private ActivityTimeInterval(DateTime startLocal, DateTime endLocal, TimeSpan offset)
        {
            StartLocal = startLocal;
            EndLocal = endLocal;
            Offset = offset;
        }

        /// <summary>Null when the end is not after the start.</summary>
        public static ActivityTimeInterval CreateValidOrNull(DateTimeOffset start, DateTime endLocal)
        {
            // Comparing local clock times is valid only because both ends share start.Offset; e.g.
            // start 09:00+02:00 with end 09:00 gives null.
            return start.DateTime < endLocal ? new ActivityTimeInterval(start.DateTime, endLocal, start.Offset) : null;
        }

        public IDictionary<string, object> CreateFieldValue()
        {
            // Rebuilds each end from its local time and the shared offset, the inverse of
            // GetActivityTimeInterval.
            return new Dictionary<string, object>
            {
                ["startTime"] = new DateTimeOffset(StartLocal, Offset),
                ["endTime"] = new DateTimeOffset(EndLocal, Offset)
            };
        }

        public bool Equals(ActivityTimeInterval other)
        {
            return other != null && StartLocal == other.StartLocal && EndLocal == other.EndLocal && Offset == other.Offset;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ActivityTimeInterval);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(StartLocal, EndLocal, Offset);
        }
    }

    public static class ActivityTimeIntervalExtensions
    {
        public static ActivityTimeInterval GetActivityTimeInterval(this EntityValues values)
        {
            var start = ToDateTimeOffset(values.GetValueOrDefault<object>("startTime"));
            var end = ToDateTimeOffset(values.GetValueOrDefault<object>("endTime"));
            // Converting the end into the start's offset puts both ends on one clock; e.g. start
            // 10:00+02:00 and end 09:30Z gives a local end of 11:30, after the start.
            return ActivityTimeInterval.CreateValidOrNull(start, end.ToOffset(start.Offset).DateTime);
        }

        private static DateTimeOffset ToDateTimeOffset(object value)
        {
            // A missing or null value becomes empty text here, and DateTimeOffset.Parse then
            // throws instead of giving a default.
            return value is DateTimeOffset dateTimeOffset ? dateTimeOffset : DateTimeOffset.Parse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        }
    }
}
