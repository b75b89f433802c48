/*
 * Pairs a settings scope with its settings; two pairs are equal when their scopes are equal and
 * their settings hold the same JSON, compared deeply.
 */
using System;

namespace Oblatix.ManicTime.Shared.AppSettings
{
    public class ScopedDynamicSettings : IEquatable<ScopedDynamicSettings>
    {
        public SettingsScope Scope { get; }

        public DynamicSettings Settings { get; }

        public ScopedDynamicSettings(SettingsScope scope, DynamicSettings settings)
        {
            Scope = scope;
            Settings = settings;
        }

        public bool Equals(ScopedDynamicSettings other)
        {
            return other != null && Scope.Equals(other.Scope) && Settings.Equals(other.Settings);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ScopedDynamicSettings);
        }

        public override int GetHashCode()
        {
            // Both parts hash by content, matching Equals.
            return HashCode.Combine(Scope, Settings);
        }
    }
}
