/*
 * Turns a value into compact single-line JSON with Json.NET and reads such text back into a
 * requested type; no serializer settings are passed here.
 */
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Shared
{
    public static class DynamicSettingsSerializer
    {
        public static string Serialize(object value)
        {
            return JsonConvert.SerializeObject(value, Formatting.None);
        }

        public static T Deserialize<T>(string value)
        {
            return JsonConvert.DeserializeObject<T>(value);
        }
    }
}
