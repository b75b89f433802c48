/*
 * String helpers that lower the first letter, split once at a separator, compare while ignoring
 * case, and build an uppercase lookup key.
 */
using System;

namespace Oblatix.ManicTime.Shared.Helpers
{
    public static class StringExtensions
    {
        /// <summary>
        /// Only the first character changes, so "FooBar" gives "fooBar"; null, empty or already
        /// lower-case input is returned as is.
        /// </summary>
        public static string ToCamelCase(this string s)
        {
            if (string.IsNullOrEmpty(s) || char.IsLower(s[0]))
            {
                return s;
            }

            return char.ToLowerInvariant(s[0]) + s.Substring(1);
        }

        public static Tuple<string, string> SplitFirst(this string s, string separator)
        {
            return Split(s, s.IndexOf(separator, StringComparison.Ordinal), separator);
        }

        public static Tuple<string, string> SplitLast(this string s, string separator)
        {
            return Split(s, s.LastIndexOf(separator, StringComparison.Ordinal), separator);
        }

        public static bool EqualsIgnoringCase(this string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The key as it is compared: upper case, invariant culture.</summary>
        public static string ToUpperKey(this string s)
        {
            return s?.ToUpperInvariant();
        }

        private static Tuple<string, string> Split(string s, int index, string separator)
        {
            // Without the separator, the whole string is the first part and the second part is
            // empty. For example, "a:b:c" split first at ":" gives ("a","b:c"), and split last
            // gives ("a:b","c").
            return index < 0 ? Tuple.Create(s, "") : Tuple.Create(s.Substring(0, index), s.Substring(index + separator.Length));
        }
    }
}
