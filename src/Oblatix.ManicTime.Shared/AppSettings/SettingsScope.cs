/*
 * Identifies a settings scope by name and id, compared by value: any scope built with a null name
 * and null id equals Global, and GlobalAppSettings finds the global entry by exactly this
 * equality.
 */
using System;

namespace Oblatix.ManicTime.Shared.AppSettings
{
    /// <summary>Whom settings apply to: everyone (<see cref="Global"/>) or one named owner, such as a user.</summary>
    public class SettingsScope : IEquatable<SettingsScope>
    {
        public static SettingsScope Global { get; } = new SettingsScope(null, null);

        public string Name { get; }

        public string Id { get; }

        public SettingsScope(string name, string id)
        {
            Name = name;
            Id = id;
        }

        public bool Equals(SettingsScope other)
        {
            // Ordinal comparison, so names differing only in case are different scopes.
            return other != null && Name == other.Name && Id == other.Id;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as SettingsScope);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Name, Id);
        }
    }
}
