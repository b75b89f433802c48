/*
 * Holds the four maps that make up one report update's net changes, one map per kind of change.
 * The outer key is the entity type name and the inner key is the entity id, so one id can appear
 * under several types. The constructor stores the dictionaries it is given without copying them,
 * and the properties only guard the references. A caller that still holds a dictionary can change
 * its contents later.
 */
using System.Collections.Generic;

namespace Shared.Storage.Reporting.Generator
{
	/// <summary>The net changes of one report update by entity type and id: created, updated, deleted, and created then deleted (phantom deletes).</summary>
	public class ReportChanges
	{
		public Dictionary<string, Dictionary<int, ReportChange>> CreateByEntityTypeAndId { get; }
		public Dictionary<string, Dictionary<int, ReportChange>> UpdateByEntityTypeAndId { get; }
		public Dictionary<string, Dictionary<int, ReportChange>> DeleteByEntityTypeAndId { get; }
		public Dictionary<string, Dictionary<int, ReportChange>> PhantomDeleteByEntityTypeAndId { get; }

		public ReportChanges(
			Dictionary<string, Dictionary<int, ReportChange>> createByEntityTypeAndId,
			Dictionary<string, Dictionary<int, ReportChange>> updateByEntityTypeAndId,
			Dictionary<string, Dictionary<int, ReportChange>> deleteByEntityTypeAndId,
			Dictionary<string, Dictionary<int, ReportChange>> phantomDeleteByEntityTypeAndId)
		{
			CreateByEntityTypeAndId = createByEntityTypeAndId;
			UpdateByEntityTypeAndId = updateByEntityTypeAndId;
			DeleteByEntityTypeAndId = deleteByEntityTypeAndId;
			PhantomDeleteByEntityTypeAndId = phantomDeleteByEntityTypeAndId;
		}
	}
}
