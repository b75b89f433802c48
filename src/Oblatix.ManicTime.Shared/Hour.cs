using System;

namespace Oblatix.ManicTime.Shared
{
    /// <summary>One clock hour: the hour from <see cref="StartDateTime"/> to <see cref="EndDateTime"/>.</summary>
    public struct Hour : IEquatable<Hour>
    {
        public DateTime StartDateTime { get; }
        public DateTime EndDateTime => StartDateTime.AddHours(1);

        /// <summary>The hour that contains <paramref name="dateTime"/>.</summary>
        public Hour(DateTime dateTime)
        {
            StartDateTime = new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, dateTime.Hour, 0, 0, dateTime.Kind);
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
