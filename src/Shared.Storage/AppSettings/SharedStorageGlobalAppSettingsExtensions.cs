/*
 * Typed read and write access to the tagging key shortcuts, stored as an array under the
 * "tagging.keyShortcuts" key of the global app settings.
 */
using Oblatix.ManicTime.Shared.AppSettings;
using Shared.Storage.Users;

namespace Shared.Storage.AppSettings
{
    public static class SharedStorageGlobalAppSettingsExtensions
    {
        public static TagShortcut[] GetTaggingKeyShortcuts(this IGlobalAppSettingsSnapshot snapshot)
        {
            return snapshot.GetArray<TagShortcut>("tagging.keyShortcuts");
        }

        public static void SetTaggingKeyShortcuts(this IGlobalAppSettingsUpdater updater, TagShortcut[] value)
        {
            updater.Update("tagging.keyShortcuts", value, true);
        }
    }
}
