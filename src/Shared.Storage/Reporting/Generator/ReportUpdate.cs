/*
 * Carries everything one pass over a report's timeline changes wants written in one transaction.
 * That covers where the subscription now stands, the timeline row to create or update (next to the
 * existing one), and the report's min time. It also covers the folder, group and group list rows
 * to create or update, and the ids of those to delete. Every member is settable and nothing here
 * checks that they agree.
 */
using System;

namespace Shared.Storage.Reporting.Generator
{
	/// <summary>The changes of one report's timeline, folders, groups and group lists, written in one transaction.</summary>
	public class ReportUpdate
	{
		public string SubscriptionKey { get; set; }
		public string TimelineKey { get; set; }
		public string TimelinePublishKey { get; set; }
		public RandomSequence Timestamp { get; set; }
		public RandomSequence NewSubscriptionPosition { get; set; }
		public EntityCache EntityCache { get; set; }
		public ReportTimeline ExistingTimeline { get; set; }
		public ReportTimeline CreateTimeline { get; set; }
		public ReportTimeline UpdateTimeline { get; set; }
		public DateTime? MinTime { get; set; }
		public ReportFolder[] CreateFolders { get; set; }
		public ReportFolder[] UpdateFolders { get; set; }
		public int[] DeleteFolderIds { get; set; }
		public ReportGroup[] CreateGroups { get; set; }
		public ReportGroup[] UpdateGroups { get; set; }
		public int[] DeleteGroupIds { get; set; }
		public ReportGroupList[] CreateGroupLists { get; set; }
		public ReportGroupList[] UpdateGroupLists { get; set; }
		public int[] DeleteGroupListIds { get; set; }
	}
}
