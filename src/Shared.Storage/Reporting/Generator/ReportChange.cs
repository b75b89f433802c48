using Shared.Storage.Timelines.ChangeLogs;

namespace Shared.Storage.Reporting.Generator
{
	/// <summary>
	/// The net change of one entity within the changes a report update reads. A created entity has no old state;
	/// a deleted one has its last known values as both its old and its new state.
	/// </summary>
	public class ReportChange
	{
		public int EntityId { get; }
		public RandomSequence LastChangeId { get; }
		public ChangeType LastChangeType { get; }
		public EntityValues OldState { get; }
		public EntityValues NewState { get; }

		/// <summary>
		/// A create gets a null old state, and callers filter on that. A delete takes its old
		/// values unless they are null or empty, and its new values then.
		/// </summary>
		public ReportChange(Change change)
			: this(change.EntityId, change.ChangeId, change.ChangeType,
				change.ChangeType == ChangeType.Create ? null : change.ChangeType == ChangeType.Delete ? LastKnownValues(change) : change.OldValues,
				change.ChangeType == ChangeType.Delete ? LastKnownValues(change) : change.NewValues)
		{
		}

		private ReportChange(int entityId, RandomSequence lastChangeId, ChangeType lastChangeType, EntityValues oldState, EntityValues newState)
		{
			EntityId = entityId;
			LastChangeId = lastChangeId;
			LastChangeType = lastChangeType;
			OldState = oldState;
			NewState = newState;
		}

		/// <summary>This change followed by a later update of the same entity.</summary>
		public ReportChange Update(Change change)
		{
			// The first old state is kept, so a chain of updates nets to the first old state and
			// the last new state.
			return new ReportChange(EntityId, change.ChangeId, change.ChangeType, OldState, change.NewValues);
		}

		/// <summary>This update followed by a delete: a delete of the entity as it was before the update.</summary>
		public ReportChange ApplyOldState(RandomSequence changeId, ChangeType changeType)
		{
			// Both states become the state before the first update, so the delete carries the
			// stored values rather than any intermediate ones.
			return new ReportChange(EntityId, changeId, changeType, OldState, OldState);
		}

		private static EntityValues LastKnownValues(Change change)
		{
			return change.OldValues == null || change.OldValues.IsEmpty ? change.NewValues : change.OldValues;
		}
	}
}
