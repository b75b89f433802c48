/*
 * Reads single values and arrays from entity values, converting with the invariant culture when
 * the stored type differs from the one asked for.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Linq;

namespace Shared.Storage.Timelines.ChangeLogs
{
    /// <summary>Typed reads of entity values; a null receiver or a missing value gives the default.</summary>
    public static class EntityValuesExtensions
    {
        public static T GetValueOrDefault<T>(this EntityValues values, string key)
        {
            return values != null && values.TryGetValue(key, out var value) ? ConvertValue<T>(value) : default;
        }

        public static T[] GetArrayOrDefault<T>(this EntityValues values, string key)
        {
            if (values == null || !values.TryGetValue(key, out var value) || value == null)
            {
                return null;
            }
            // A value already of type T[] is returned as it is; otherwise each element is
            // converted, and a value that is not enumerable throws on the cast.
            return value as T[] ?? ((IEnumerable)value).Cast<object>().Select(ConvertValue<T>).ToArray();
        }

        private static T ConvertValue<T>(object value)
        {
            if (value == null)
            {
                return default;
            }
            if (value is T typedValue)
            {
                return typedValue;
            }
            // Nullable targets convert to their underlying type, e.g. the string "5" read as int?
            // becomes 5.
            return (T)Convert.ChangeType(value, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T), CultureInfo.InvariantCulture);
        }
    }
}
