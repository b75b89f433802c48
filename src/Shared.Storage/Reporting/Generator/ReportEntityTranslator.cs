/*
 * Turns one timeline entity's values into a new report folder, group or group list row. Each row
 * is stamped with the entity id and the change id that last touched it, and starts with an empty
 * ExpandoObject for its other values. Groups and group lists also get their report group type as a
 * byte and a hash of their key, which lookups use. A group list has no key or name of its own:
 * both are built from its member groups through the getGroup callback. So every id in its groupIds
 * must resolve through that callback when the list is made.
 */
using System;
using System.Dynamic;
using Shared.Storage.Timelines.ChangeLogs;

namespace Shared.Storage.Reporting.Generator
{
	/// <summary>Report folders, groups and group lists from the values of timeline entities.</summary>
	public static class ReportEntityTranslator
	{
		public static ReportFolder CreateFolder(int entityId, RandomSequence lastChangeId, EntityValues values)
		{
			return new ReportFolder
			{
				FolderId = entityId,
				Key = values.GetValueOrDefault<string>("key"),
				Name = values.GetValueOrDefault<string>("name"),
				Color = values.GetValueOrDefault<string>("color"),
				CurrentChangeId = lastChangeId,
				Other = new ExpandoObject()
			};
		}

		public static ReportGroup CreateGroup(int entityId, RandomSequence lastChangeId, ReportGroupType type, EntityValues values)
		{
			// The key is read once so that Key and KeyHash come from the same value.
			var key = values.GetValueOrDefault<string>("key");
			return new ReportGroup
			{
				GroupId = entityId,
				ReportGroupType = (byte)type,
				Key = key,
				KeyHash = ReportHelper.CreateKeyHash(key),
				Name = values.GetValueOrDefault<string>("name"),
				Color = values.GetValueOrDefault<string>("color"),
				SkipColor = values.GetValueOrDefault<bool>("skipColor"),
				FolderId = values.GetValueOrDefault<int?>("folderId"),
				GroupType = values.GetValueOrDefault<string>("groupType"),
				IsBillable = values.GetValueOrDefault<bool?>("isBillable"),
				CurrentChangeId = lastChangeId,
				Other = new ExpandoObject()
			};
		}

		/// <summary>The key and name of a group list are those of its groups, joined.</summary>
		public static ReportGroupList CreateGroupList(int entityId, RandomSequence lastChangeId, ReportGroupType type, EntityValues values, Func<int, ReportGroup> getGroup)
		{
			// The same ids feed the key, the name and GroupIds, so the three describe the same
			// groups in the same order.
			var groupIds = values.GetArrayOrDefault<int>("groupIds");
			var key = ReportGeneratorHelper.CreateKey(getGroup, groupIds);
			return new ReportGroupList
			{
				GroupListId = entityId,
				ReportGroupType = (byte)type,
				Key = key,
				KeyHash = ReportHelper.CreateKeyHash(key),
				Name = ReportGeneratorHelper.CreateName(getGroup, groupIds),
				Color = values.GetValueOrDefault<string>("color"),
				IsBillable = values.GetValueOrDefault<bool?>("isBillable"),
				GroupIds = groupIds,
				CurrentChangeId = lastChangeId,
				Other = new ExpandoObject()
			};
		}
	}
}
