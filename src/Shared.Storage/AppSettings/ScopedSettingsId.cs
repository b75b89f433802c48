/*
 * Identifies a stored settings entry by scope and key with value equality, so it can serve as a
 * dictionary key when stored rows are compared with new content.
 */
using System;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Shared.Storage.AppSettings
{
    public class ScopedSettingsId : IEquatable<ScopedSettingsId>
    {
        public SettingsScope Scope { get; }
        public string Key { get; }

        public ScopedSettingsId(SettingsScope scope, string key)
        {
            Scope = scope;
            Key = key;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ScopedSettingsId);
        }

        public bool Equals(ScopedSettingsId other)
        {
            // Compares as tuples, so two ids are equal when scope and key both match.
            return other != null && Equals((other.Scope, other.Key), (Scope, Key));
        }

        public override int GetHashCode()
        {
            return (Scope, Key).GetHashCode();
        }
    }
}
