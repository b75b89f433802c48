/*
 * Converts ids to and from their flat string form. A string without a slash becomes a global-scope
 * key. "name/id/key" becomes a scope of name and id with that key, and any other slash count
 * throws. Format reverses this, and null maps to null both ways.
 */
using System;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Shared.Storage.AppSettings
{
    public static class ScopedSettingsIdParser
    {
        public static ScopedSettingsId Parse(string id)
        {
            if (id == null) return null;
            if (!id.Contains("/")) return new ScopedSettingsId(SettingsScope.Global, id);

            var parts = id.Split('/');

            if (parts.Length != 3) throw new ArgumentException("Invalid scoped settings Id: " + id);

            return new ScopedSettingsId(new SettingsScope(parts[0], parts[1]), parts[2]);
        }

        public static string Format(ScopedSettingsId id)
        {
            if (id == null) return null;
            if (id.Scope.Equals(SettingsScope.Global)) return id.Key;

            return id.Scope.Name + "/" + id.Scope.Id + "/" + id.Key;
        }
    }
}
