using System;

namespace Shared.Storage.Timelines
{
    /// <summary>
    /// The helper class for timeline change protocols.
    /// </summary>
    public static class TimelineUpdateProtocolParser
    {
        /// <summary>
        /// Format update protocol.
        /// </summary>
        /// <param name="updateProtocol">Update protocol to parse.</param>
        /// <returns>The update protocol string.</returns>
        public static string Format(this TimelineUpdateProtocol? updateProtocol)
        {
            // Null maps to null, mirroring Parse, so the pair round-trips for both values and
            // null.
            if (updateProtocol == null)
            {
                return null;
            }

            switch (updateProtocol.Value)
            {
                case TimelineUpdateProtocol.Activities:
                    return "Activities";
                case TimelineUpdateProtocol.Changes:
                    return "Changes";
                default:
                    // Any value other than the two named members, such as an integer cast to the
                    // enum, throws.
                    throw new ArgumentOutOfRangeException(nameof(updateProtocol), updateProtocol, null);
            }
        }

        /// <summary>
        /// Parse timeline update protocol.
        /// </summary>
        /// <param name="updateProtocol">Update protocol from the http request.</param>
        /// <returns>The timeline change protocol.</returns>
        public static TimelineUpdateProtocol? Parse(string updateProtocol)
        {
            // Matching is exact and case-sensitive, so "activities" throws. Null fails both
            // comparisons and reaches the null check below.
            if (updateProtocol == "Activities")
            {
                return TimelineUpdateProtocol.Activities;
            }

            if (updateProtocol == "Changes")
            {
                return TimelineUpdateProtocol.Changes;
            }

            if (updateProtocol == null)
            {
                return null;
            }

            // Any other string, including an empty one, throws rather than defaulting.
            throw new ArgumentOutOfRangeException(nameof(updateProtocol), updateProtocol, null);
        }
    }
}
