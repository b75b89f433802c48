/*
 * Settings stored per owner, including digit-keyed tag shortcuts.
 */
using System;

namespace Shared.Storage.Users
{
    public class UserSettings
    {
        public int OwnerId { get; set; }
        public RandomSequence Timestamp { get; set; }
        public TagKeyShortcut[] TagKeyShortcuts { get; set; }
        public DateTime? MigratedUtc { get; set; }
    }

    public class TagKeyShortcut
    {
        public char Key { get; set; }
        public string DisplayName { get; set; }
        public string Notes { get; set; }
        public string Color { get; set; }
        public bool isBillable { get; set; }

        /// <summary>
        /// Accepts only a digit key '0' to '9' with a non-blank display name and color; for example
        /// key 'a' or a color of spaces is rejected.
        /// </summary>
        public bool IsValid()
        {
            if (Key < '0' || Key > '9')
                return false;

            if (string.IsNullOrWhiteSpace(DisplayName)) 
                return false;

            if (string.IsNullOrWhiteSpace(Color))
                return false; 

            return true;
        }
    }
}
