using System;
using System.Collections.Generic;

namespace Oblatix.ManicTime.Shared
{
    /// <summary>One clock hour: the hour from <see cref="StartDateTime"/> to <see cref="EndDateTime"/>.</summary>
    public struct Hour : IEquatable<Hour>
    {
        public DateTime StartDateTime { get; }
        public DateTime EndDateTime => StartDateTime.AddHours(1);

        /// <summary>The day the hour is in.</summary>
        public Date Date => new Date(StartDateTime);

        /// <summary>The hour that contains <paramref name="dateTime"/>.</summary>
        public Hour(DateTime dateTime)
        {
            StartDateTime = new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, dateTime.Hour, 0, 0, dateTime.Kind);
        }

        /// <summary>This hour and every hour after it up to <paramref name="last"/>.</summary>
        public IEnumerable<Hour> Through(Hour last)
        {
            for (var start = StartDateTime; start <= last.StartDateTime; start = start.AddHours(1))
            {
                yield return new Hour(start);
            }
        }

        /// <summary>How much of [<paramref name="from"/>, <paramref name="to"/>) lies in this hour.</summary>
        public TimeSpan GetDuration(DateTime from, DateTime to)
        {
            var start = from > StartDateTime ? from : StartDateTime;
            var end = to < EndDateTime ? to : EndDateTime;
            return end > start ? end - start : TimeSpan.Zero;
        }

        public static Hour operator +(Hour hour, int hours)
        {
            return new Hour(hour.StartDateTime.AddHours(hours));
        }

        public static Hour operator -(Hour hour, int hours)
        {
            return new Hour(hour.StartDateTime.AddHours(-hours));
        }

        public bool Equals(Hour other)
        {
            return StartDateTime == other.StartDateTime;
        }

        public override bool Equals(object obj)
        {
            return obj is Hour other && Equals(other);
        }

        public override int GetHashCode()
        {
            return StartDateTime.GetHashCode();
        }

        public override string ToString()
        {
            return StartDateTime.ToString("yyyy-MM-dd HH:00");
        }
    }
}
