using System;

namespace Oblatix.ManicTime.Shared.Helpers
{
    public static class ObjectHelper
    {
        /// <summary>Whether the value equals one of the values (default equality); a null array stands for the single value null.</summary>
        public static bool IsAnyOf<T>(this T value, params T[] values)
        {
            return values == null ? value == null : Array.IndexOf(values, value) >= 0;
        }
    }
}
