/*
 * Reads the local wall-clock time through one static method.
 */
using System;

namespace Oblatix.ManicTime.Shared.Clock
{
    public static class DateTimeNow
    {
        /// <summary>The local time now.</summary>
        public static DateTime Invoke()
        {
            return DateTime.Now;
        }
    }
}
