/*
 * The inverse of SettingsDocument.Create: it parses the id and timestamp strings back into typed
 * values. A null document gives null.
 */
using Oblatix.ManicTime.Shared.Helpers;

namespace Shared.Storage.AppSettings
{
    public static class SettingsDocumentExtensions
    {
        public static ScopedSettings CreateScopedSettings(this SettingsDocument settings)
        {
            if (settings == null) return null;

            return new ScopedSettings(
                ScopedSettingsIdParser.Parse(settings.Id), 
                settings.OwnerId,
                settings.Content,
                RandomSequence.Parse(settings.Timestamp), 
                settings.UpdatedUtcTime);
        }
    }
}
