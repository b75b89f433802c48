/*
 * Read-only dictionary of field values that copies its input on construction and again in
 * AddOrReplaceWith, so no member changes an instance once it is built. Null input gives an empty
 * instance.
 */
using System.Collections;
using System.Collections.Generic;

namespace Shared.Storage.Timelines.ChangeLogs
{
    /// <summary>The field values of a timeline entity, by field name; serialized as a JSON object.</summary>
    public class EntityValues : IReadOnlyDictionary<string, object>
    {
        private readonly Dictionary<string, object> _values;

        /// <summary>
        /// One instance shared by all callers, which works because no member changes an instance's
        /// values.
        /// </summary>
        public static EntityValues Empty { get; } = new EntityValues(null);

        public EntityValues(IDictionary<string, object> values)
        {
            // The copy uses the default ordinal key comparison, not the comparer of the source
            // dictionary; e.g. keys "a" and "A" stay distinct.
            _values = values == null ? new Dictionary<string, object>() : new Dictionary<string, object>(values);
        }

        public bool IsEmpty => _values.Count == 0;

        public int Count => _values.Count;

        public IEnumerable<string> Keys => _values.Keys;

        public IEnumerable<object> Values => _values.Values;

        public object this[string key] => _values[key];

        public bool ContainsKey(string key)
        {
            return _values.ContainsKey(key);
        }

        public bool TryGetValue(string key, out object value)
        {
            return _values.TryGetValue(key, out value);
        }

        /// <summary>Returns a copy with the values of other added, replacing values of the same name.</summary>
        public EntityValues AddOrReplaceWith(EntityValues other)
        {
            // Starts from a copy so this instance stays unchanged; e.g. {a:1, b:2} with {b:3, c:4}
            // gives {a:1, b:3, c:4}, and a null other gives a plain copy.
            var values = new Dictionary<string, object>(_values);
            if (other != null)
            {
                foreach (var value in other)
                {
                    values[value.Key] = value.Value;
                }
            }
            return new EntityValues(values);
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            return _values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
