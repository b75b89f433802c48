/*
 * Keeps three pairs of id-keyed dictionaries for one report (folders, groups and group lists),
 * each pair setting the stored state before an update beside the state after it.
 */
using System.Collections.Generic;

namespace Shared.Storage.Reporting.Generator
{
	/// <summary>The folders, groups and group lists of one report by id, as stored before an update and as they are after it.</summary>
	public class EntityCache
	{
		public Dictionary<int, ReportFolder> FolderCacheBeforeUpdate { get; }
		public Dictionary<int, ReportFolder> FolderCache { get; }
		public Dictionary<int, ReportGroup> GroupCacheBeforeUpdate { get; }
		public Dictionary<int, ReportGroup> GroupCache { get; }
		public Dictionary<int, ReportGroupList> GroupListCacheBeforeUpdate { get; }
		public Dictionary<int, ReportGroupList> GroupListCache { get; }

		/// <summary>
		/// Stores the six dictionaries by reference as passed, with no null checks, so any later
		/// change made through a caller's dictionary shows here too.
		/// </summary>
		public EntityCache(
			Dictionary<int, ReportFolder> folderCacheBeforeUpdate,
			Dictionary<int, ReportFolder> folderCache,
			Dictionary<int, ReportGroup> groupCacheBeforeUpdate,
			Dictionary<int, ReportGroup> groupCache,
			Dictionary<int, ReportGroupList> groupListCacheBeforeUpdate,
			Dictionary<int, ReportGroupList> groupListCache)
		{
			FolderCacheBeforeUpdate = folderCacheBeforeUpdate;
			FolderCache = folderCache;
			GroupCacheBeforeUpdate = groupCacheBeforeUpdate;
			GroupCache = groupCache;
			GroupListCacheBeforeUpdate = groupListCacheBeforeUpdate;
			GroupListCache = groupListCache;
		}
	}
}
