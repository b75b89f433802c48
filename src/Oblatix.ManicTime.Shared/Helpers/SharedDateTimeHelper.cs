using System;

namespace Oblatix.ManicTime.Shared.Helpers
{
    public static class SharedDateTimeHelper
    {
        /// <summary>The hour that contains <paramref name="time"/>.</summary>
        public static Hour StartHour(this DateTime time)
        {
            return new Hour(time);
        }

        /// <summary>The hour that contains the last instant before <paramref name="time"/>: an end on the hour belongs to the hour before.</summary>
        public static Hour EndHour(this DateTime time)
        {
            return new Hour(time.AddTicks(-1));
        }

        public static DateTime GetMaxTime(DateTime a, DateTime b)
        {
            return a > b ? a : b;
        }

        public static DateTime GetMinTime(DateTime a, DateTime b)
        {
            return a < b ? a : b;
        }

        /// <summary>The local time with its offset from the UTC time stored beside it.</summary>
        public static DateTimeOffset CreateDateTimeOffset(DateTime localTime, DateTime utcTime)
        {
            return new DateTimeOffset(DateTime.SpecifyKind(localTime, DateTimeKind.Unspecified), localTime - utcTime);
        }
    }
}
