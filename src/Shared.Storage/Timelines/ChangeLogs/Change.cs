/*
 * Immutable record of one change to a timeline entity: id, kind, entity type and id, values before
 * and after, undo flag and time.
 */
using System;

namespace Shared.Storage.Timelines.ChangeLogs
{
    public class Change
    {
        public RandomSequence ChangeId { get; }
        public ChangeType ChangeType { get; }
        public string EntityType { get; }
        public int EntityId { get; }
        public EntityValues OldValues { get; }
        public EntityValues NewValues { get; }
        public bool IsUndo { get; }
        public DateTime ChangeTime { get; }

        public Change(RandomSequence changeId, ChangeType changeType, string entityType, int entityId, EntityValues oldValues, EntityValues newValues, bool isUndo, DateTime changeTime)
        {
            ChangeId = changeId;
            ChangeType = changeType;
            EntityType = entityType;
            EntityId = entityId;
            OldValues = oldValues;
            NewValues = newValues;
            IsUndo = isUndo;
            ChangeTime = changeTime;
        }

        public static Change CreateNew(RandomSequence changeId, string entityType, int entityId, EntityValues newValues)
        {
            // A creation has no earlier values, so OldValues is the shared empty instance; the
            // time is local DateTime.Now, not UTC.
            return new Change(changeId, ChangeType.Create, entityType, entityId, EntityValues.Empty, newValues, false, DateTime.Now);
        }
    }
}
