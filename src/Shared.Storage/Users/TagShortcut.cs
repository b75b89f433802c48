/*
 * Converts between the stored shortcut form, a tag array that may contain the marker ":billable",
 * and TagKeyShortcut, which joins the tags with ", " into DisplayName and carries the marker as
 * the isBillable flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Shared.Storage.Users
{
    public class TagShortcut
    {
        public string[] Tags { get; set; }
        public string Notes { get; set; }
        public char Key { get; set; }
        public string Color { get; set; }

        public static TagKeyShortcut ToTagKeyShortcut(TagShortcut tagShortcut)
        {
            bool isBillable = tagShortcut.Tags?.Contains(":billable") == true;
            string displayName;

            if (isBillable)
            {
                // Only reached when Tags is non-null; removes the first ":billable", so ["a",
                // ":billable", "b"] gives "a, b".
                var list = tagShortcut.Tags?.ToList();
                list.Remove(":billable");
                displayName = string.Join(", ", list);
            }
            else
                displayName = tagShortcut.Tags == null ? null : string.Join(", ", tagShortcut.Tags);

            return new TagKeyShortcut()
            {
                DisplayName = displayName,
                Notes = tagShortcut.Notes,
                Key = tagShortcut.Key,
                isBillable = isBillable,
                Color = tagShortcut.Color
            };

        }

        public static TagShortcut FromTagKeyShortcut(TagKeyShortcut tagKeyShortcut)
        {
            // Splits on commas and trims each tag, so "a, b" with isBillable set gives ["a", "b",
            // ":billable"]; a null DisplayName gives null Tags and drops the billable flag.
            string[] tags = tagKeyShortcut.DisplayName?.Split(',');

            if (tags != null && tagKeyShortcut.isBillable)
                tags = tags.Append(":billable").ToArray();

            return new TagShortcut()
            {
                Tags = tags?.Select(x => x.Trim()).ToArray(),
                Notes = tagKeyShortcut.Notes,
                Key = tagKeyShortcut.Key,
                Color = tagKeyShortcut.Color
            };
        }
    }
}
