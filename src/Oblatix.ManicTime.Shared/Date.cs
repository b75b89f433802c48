/*
 * Represents a calendar day by its midnight DateTime; equality, hashing, ordering and text all use
 * that value, so any two times on the same day give equal Dates.
 */
using System;

namespace Oblatix.ManicTime.Shared
{
    /// <summary>One calendar day.</summary>
    public struct Date : IEquatable<Date>
    {
        /// <summary>
        /// For default(Date) this is DateTime.MinValue.
        /// </summary>
        public DateTime StartDateTime { get; }

        /// <summary>The day that contains <paramref name="dateTime"/>.</summary>
        public Date(DateTime dateTime)
        {
            // The time of day is dropped: 15:40 gives that day's 00:00.
            StartDateTime = dateTime.Date;
        }

        /// <summary>The first hour of the day (00:00).</summary>
        public Hour StartHour()
        {
            return new Hour(StartDateTime);
        }

        /// <summary>The last hour of the day (23:00).</summary>
        public Hour EndHour()
        {
            return new Hour(StartDateTime.AddHours(23));
        }

        public static bool operator >=(Date a, Date b)
        {
            return a.StartDateTime >= b.StartDateTime;
        }

        public static bool operator <=(Date a, Date b)
        {
            return a.StartDateTime <= b.StartDateTime;
        }

        public bool Equals(Date other)
        {
            return StartDateTime == other.StartDateTime;
        }

        public override bool Equals(object obj)
        {
            return obj is Date other && Equals(other);
        }

        public override int GetHashCode()
        {
            return StartDateTime.GetHashCode();
        }

        public override string ToString()
        {
            return StartDateTime.ToString("yyyy-MM-dd");
        }
    }
}
