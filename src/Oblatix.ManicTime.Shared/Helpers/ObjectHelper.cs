using System;

namespace Oblatix.ManicTime.Shared.Helpers
{
    public static class ObjectHelper
    {
        /// <summary>Whether the value equals one of the values (default equality).</summary>
        public static bool IsAnyOf<T>(this T value, params T[] values)
        {
            return Array.IndexOf(values, value) >= 0;
        }
    }
}
