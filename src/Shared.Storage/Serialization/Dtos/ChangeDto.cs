/*
 * Converts a change log Change to and from a settable property form for storage, with the change
 * id held as text.
 */
using System;
using Shared.Storage.Timelines.ChangeLogs;

namespace Shared.Storage.Serialization.Dtos
{
    /// <summary>The stored form of a change in change log content.</summary>
    public class ChangeDto
    {
        /// <summary>
        /// Text produced by RandomSequence.Format; CreateChange reads it back with
        /// RandomSequence.Parse.
        /// </summary>
        public string ChangeId { get; set; }
        public ChangeType ChangeType { get; set; }
        public string EntityType { get; set; }
        public int EntityId { get; set; }
        public EntityValues OldValues { get; set; }
        public EntityValues NewValues { get; set; }
        public bool IsUndo { get; set; }
        public DateTime ChangeTime { get; set; }

        public static ChangeDto CreateFrom(Change change)
        {
            return new ChangeDto
            {
                ChangeId = change.ChangeId.Format(),
                ChangeType = change.ChangeType,
                EntityType = change.EntityType,
                EntityId = change.EntityId,
                OldValues = change.OldValues,
                NewValues = change.NewValues,
                IsUndo = change.IsUndo,
                ChangeTime = change.ChangeTime
            };
        }

        /// <summary>
        /// The EntityValues objects are passed through as they are, so the new Change and this
        /// object refer to the same instances.
        /// </summary>
        public Change CreateChange()
        {
            return new Change(RandomSequence.Parse(ChangeId), ChangeType, EntityType, EntityId, OldValues, NewValues, IsUndo, ChangeTime);
        }
    }
}
