using System;
using System.Drawing;
using System.Security.Cryptography;
using System.Text;

namespace Oblatix.ManicTime.Shared.Helpers
{
    public static class RandomColorGenerator
    {
        /// <summary>A color that looks random but is always the same for the same text, whatever its casing.</summary>
        public static Color GetRandomColor(string text)
        {
            var hash = MD5.HashData(Encoding.UTF8.GetBytes((text ?? "").ToUpperInvariant()));
            return Color.FromArgb(hash[0], hash[1], hash[2]);
        }
    }
}
