/*
 * Sets one global setting, saving it when asked.
 */
namespace Oblatix.ManicTime.Shared.AppSettings
{
    public interface IGlobalAppSettingsUpdater
    {
        void Update(string key, object value, bool save);
    }
}
