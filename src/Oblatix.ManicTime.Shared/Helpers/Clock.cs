/*
 * Returns the current UTC time from the system clock through a single static call.
 */
using System;

namespace Oblatix.ManicTime.Shared.Helpers
{
    public static class Clock
    {
        public static DateTime DateTimeUtcNow()
        {
            return DateTime.UtcNow;
        }
    }
}
