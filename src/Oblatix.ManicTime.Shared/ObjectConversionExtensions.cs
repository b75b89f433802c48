/*
 * Converts loosely typed values that may be null or DBNull into typed ones, treating both as
 * absent. Each method checks IsNull first and then hands the value to Convert with the invariant
 * culture, so parsing does not depend on the machine's locale.
 */
using System;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Shared
{
    public static class ObjectConversionExtensions
    {
        public static string AsString(this object v)
        {
            return IsNull(v) ? null : Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        public static int AsInt32(this object v)
        {
            // An absent value gives 0, not null; use AsNullableInt32 to tell a missing value from
            // zero. The string "12" parses, "1.5" throws FormatException, and a double 2.5 rounds
            // to even, giving 2.
            return IsNull(v) ? default(int) : Convert.ToInt32(v, CultureInfo.InvariantCulture);
        }

        public static int? AsNullableInt32(this object v)
        {
            return IsNull(v) ? (int?)null : Convert.ToInt32(v, CultureInfo.InvariantCulture);
        }

        public static long AsInt64(this object v)
        {
            return IsNull(v) ? default(long) : Convert.ToInt64(v, CultureInfo.InvariantCulture);
        }

        public static long? AsNullableInt64(this object v)
        {
            return IsNull(v) ? (long?)null : Convert.ToInt64(v, CultureInfo.InvariantCulture);
        }

        public static byte AsByte(this object v)
        {
            // Values outside 0 to 255 throw OverflowException.
            return IsNull(v) ? default(byte) : Convert.ToByte(v, CultureInfo.InvariantCulture);
        }

        public static bool AsBoolean(this object v)
        {
            return !IsNull(v) && Convert.ToBoolean(v, CultureInfo.InvariantCulture);
        }

        public static byte[] AsByteArray(this object v)
        {
            // This is a cast, not a conversion: anything other than a byte array throws
            // InvalidCastException.
            return IsNull(v) ? null : (byte[])v;
        }

        public static DateTime AsDateTime(this object v)
        {
            return IsNull(v) ? default(DateTime) : Convert.ToDateTime(v, CultureInfo.InvariantCulture);
        }

        /// <summary>Null for null or DBNull; otherwise a boolean, a number (non-zero is true) or "True"/"False".</summary>
        public static bool? AsNullableBoolean(this object v)
        {
            return IsNull(v) ? (bool?)null : Convert.ToBoolean(v, CultureInfo.InvariantCulture);
        }

        public static DateTime AsUtcDateTime(this object v)
        {
            if (IsNull(v))
            {
                return default(DateTime);
            }

            // The parsed time is only relabelled as UTC, not shifted: a stored 10:00 stays 10:00,
            // now with Kind Utc.
            return DateTime.SpecifyKind(Convert.ToDateTime(v, CultureInfo.InvariantCulture), DateTimeKind.Utc);
        }

        public static T To<T>(this object v)
        {
            if (IsNull(v))
            {
                return default(T);
            }

            if (v is T t)
            {
                return t;
            }

            // Values not already of type T are converted through a JSON token, so an object whose
            // property names match those of T can be mapped across; a value that does not fit
            // makes Json.NET throw.
            return JToken.FromObject(v).ToObject<T>();
        }

        public static bool IsNull(this object v)
        {
            // DBNull counts as null here, so every As method treats it as missing.
            return v == null || v is DBNull;
        }
    }
}
