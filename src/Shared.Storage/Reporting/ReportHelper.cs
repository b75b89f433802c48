using System;
using System.Security.Cryptography;
using System.Text;
using Oblatix.ManicTime.Shared.Helpers;

namespace Shared.Storage.Reporting
{
    public static class ReportHelper
    {
        /// <summary>The hash that groups and common groups are looked up by: the same for keys that differ only in case.</summary>
        public static string CreateKeyHash(string key)
        {
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key.ToUpperKey())));
        }
    }
}
