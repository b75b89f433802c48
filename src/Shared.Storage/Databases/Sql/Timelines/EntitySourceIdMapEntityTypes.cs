/*
 * Maps entity type names, matched case-insensitively, to the one-byte ids stored in the
 * EntityTypeId column of entity source map tables. Any name other than the four listed is
 * rejected.
 */
using System;
using System.Collections.Generic;

namespace Shared.Storage.Databases.Sql.Timelines
{
    /// <summary>The stable ids under which entity types are stored in entity source map tables.</summary>
    public static class EntitySourceIdMapEntityTypes
    {
        private static readonly Dictionary<string, byte> EntityTypeIds = new Dictionary<string, byte>(StringComparer.OrdinalIgnoreCase)
        {
            { "Activity", 1 },
            { "Group", 2 },
            { "GroupList", 3 },
            { "Folder", 4 }
        };

        public static byte GetEntityTypeId(string entityType)
        {
            // "activity" and "Activity" both give 1. Null is checked first because
            // Dictionary.TryGetValue throws on a null key, so null ends in the same
            // ArgumentException as an unknown name.
            if (entityType == null || !EntityTypeIds.TryGetValue(entityType, out var entityTypeId))
            {
                throw new ArgumentException($"Unknown entity type: '{entityType}'.", nameof(entityType));
            }
            return entityTypeId;
        }
    }
}
