/*
 * Holds settings as a JSON object that is never changed in place. Set, Delete and Merge deep-clone
 * it and return a new instance, so any instance, and any snapshot made from one, keeps its values.
 * Keys are dotted paths into nested objects; Get<T> converts with Json.NET, and Get returns plain
 * CLR values.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared.Json;

namespace Oblatix.ManicTime.Shared
{
    public class DynamicSettings
    {
        private readonly JObject _root;

        /// <summary>
        /// Null, empty or whitespace text gives an empty object; other text must be a JSON object,
        /// or JObject.Parse throws.
        /// </summary>
        public DynamicSettings(string json)
            : this(string.IsNullOrWhiteSpace(json) ? new JObject() : JObject.Parse(json))
        {
        }

        private DynamicSettings(JObject root)
        {
            _root = root;
        }

        public DynamicSettings Delete(string key)
        {
            // Removes a root property only, because the key is not split on dots.
            var copy = (JObject)_root.DeepClone();
            copy.Remove(key);
            return new DynamicSettings(copy);
        }

        /// <summary>A copy with the value at a dotted key, its missing parents made.</summary>
        public DynamicSettings Set(string key, object value)
        {
            var copy = (JObject)_root.DeepClone();
            var parts = key.Split('.');
            // Walks or makes each parent object, and a parent holding a non-object value is
            // replaced: with {"a":1}, setting "a.b" to 2 gives {"a":{"b":2}}.
            var parent = parts.Take(parts.Length - 1).Aggregate(copy, (o, part) => o[part] as JObject ?? (JObject)(o[part] = new JObject()));
            parent[parts.Last()] = value == null ? JValue.CreateNull() : JToken.FromObject(value, JsonSerializer.Create(JsonSettings.Default));
            return new DynamicSettings(copy);
        }

        /// <summary>A copy with the other settings laid over these.</summary>
        public DynamicSettings Merge(DynamicSettings other)
        {
            var copy = (JObject)_root.DeepClone();
            // Values of other win, objects merge key by key and arrays are replaced whole; a null
            // in other is ignored under Json.NET's default null handling. For example,
            // {"a":{"x":1,"y":2}} merged with {"a":{"y":3}} gives {"a":{"x":1,"y":3}}.
            copy.Merge(other._root, new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace });
            return new DynamicSettings(copy);
        }

        public IEnumerable<string> GetAllRootKeys()
        {
            return _root.Properties().Select(p => p.Name).ToArray();
        }

        public override bool Equals(object obj)
        {
            // Deep JSON comparison, matching the content hash below.
            return obj is DynamicSettings other && JToken.DeepEquals(_root, other._root);
        }

        public override int GetHashCode()
        {
            return new JTokenEqualityComparer().GetHashCode(_root);
        }

        public string Serialize()
        {
            return _root.ToString(Formatting.None);
        }

        public object Get(string key)
        {
            return ToClr(Find(key));
        }

        public T Get<T>(string key)
        {
            var token = Find(key);
            // A missing key or a JSON null gives default(T), so a missing int setting reads as 0.
            if (token == null || token.Type == JTokenType.Null)
            {
                return default(T);
            }

            return token.ToObject<T>();
        }

        private JToken Find(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return null;
            }

            JToken current = _root;
            // Each part must name a property of an object, matched exactly; a path through an
            // array or a plain value gives null.
            foreach (var part in key.Split('.'))
            {
                var obj = current as JObject;
                if (obj == null || !obj.TryGetValue(part, out current))
                {
                    return null;
                }
            }

            return current;
        }

        private static object ToClr(JToken token)
        {
            if (token == null)
            {
                return null;
            }

            switch (token.Type)
            {
                case JTokenType.Object:
                    // Objects become ExpandoObjects and arrays become lists, recursively, so the
                    // result holds no JSON types; plain values come out as Json.NET stored them,
                    // with integers as long.
                    IDictionary<string, object> expando = new ExpandoObject();
                    foreach (var property in (JObject)token)
                    {
                        expando[property.Key] = ToClr(property.Value);
                    }

                    return expando;
                case JTokenType.Array:
                    var list = new List<object>();
                    foreach (var item in (JArray)token)
                    {
                        list.Add(ToClr(item));
                    }

                    return list;
                case JTokenType.Null:
                case JTokenType.Undefined:
                    return null;
                default:
                    return ((JValue)token).Value;
            }
        }
    }
}
