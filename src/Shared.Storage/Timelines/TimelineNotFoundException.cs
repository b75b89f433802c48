/*
 * Exception raised for a missing timeline, with the key quoted in its message.
 */
using System;

namespace Shared.Storage.Timelines
{
    public class TimelineNotFoundException : Exception
    {
        public TimelineNotFoundException(string timelineKey)
            : base($"Timeline not found: '{timelineKey}'.")
        {
        }
    }
}
