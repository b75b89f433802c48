/*
 * The storage shape of a settings entry, with every field flattened to a string or time. Create
 * formats the id through the parser and the timestamp through RandomSequence, keeps a null
 * timestamp as null, and returns null for a null input.
 */
using System;

namespace Shared.Storage.AppSettings
{
    public class SettingsDocument
    {
        public string Id { get; set; }
        public string OwnerId { get; set; }
        public DateTime UpdatedUtcTime { get; set; }
        public string Timestamp { get; set; }
        public string Content { get; set; }

        public static SettingsDocument Create(ScopedSettings settings)
        {
            if (settings == null) return null;

            return new SettingsDocument
            {
                Id = ScopedSettingsIdParser.Format(settings.Id),
                Content = settings.Content,
                OwnerId = settings.OwnerId,
                Timestamp = settings.Timestamp?.Format(),
                UpdatedUtcTime = settings.UpdatedUtcTime
            };
        }
    }
}
