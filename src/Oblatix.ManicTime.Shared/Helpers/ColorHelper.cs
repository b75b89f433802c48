/*
 * Formats a color as an uppercase hex string of red, green and blue, two digits each; alpha is
 * dropped, e.g. R=5 gives 05.
 */
using System.Drawing;

namespace Oblatix.ManicTime.Shared.Helpers
{
    public static class ColorHelper
    {
        /// <summary>The color as "#RRGGBB".</summary>
        public static string ToRgbString(Color color)
        {
            return $"#{color.R:X2}{color.G:X2}{color.B:X2}";
        }
    }
}
