/*
 * Read access to the merged settings as they stood at one moment.
 */
namespace Oblatix.ManicTime.Shared.AppSettings
{
    public interface IGlobalAppSettingsSnapshot
    {
        T Get<T>(string key);

        object Get(string key);

        T[] GetArray<T>(string key);
    }
}
