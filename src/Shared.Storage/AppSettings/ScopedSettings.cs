/*
 * An immutable record of one stored settings entry: its scope and key, its owner, its serialized
 * content, a sequence timestamp and its last update time. Changes produce new instances.
 */
using System;
using Oblatix.ManicTime.Shared.Helpers;

namespace Shared.Storage.AppSettings
{
    public class ScopedSettings
    {
        public ScopedSettingsId Id { get; }
        public string OwnerId { get; }
        public string Content { get; }
        public RandomSequence Timestamp { get; }
        public DateTime UpdatedUtcTime { get; }

        public ScopedSettings(ScopedSettingsId id, string ownerId, string content, RandomSequence timestamp, DateTime updatedUtcTime)
        {
            Id = id;
            Content = content;
            Timestamp = timestamp;
            UpdatedUtcTime = updatedUtcTime;
            OwnerId = ownerId;
        }

        public static ScopedSettings CreateNew(ScopedSettingsId id, string content)
        {
            // Owner and timestamp are left null; the document layer supplies metadata when the
            // entry is written.
            return new ScopedSettings(id, null, content, null, DateTime.UtcNow);
        }

        public ScopedSettings Update(string content)
        {
            // Keeps id, owner, timestamp and update time, and replaces only the content.
            return new ScopedSettings(Id, OwnerId, content, Timestamp, UpdatedUtcTime);
        }
    }
}
