using System;
using System.Collections.Generic;
using Shared.Storage.Reporting;

namespace Shared.Storage.TimelineAlerts.Caching
{
	/// <summary>The report groups and group lists of one timeline known to the alerts, and the keys known to be missing.</summary>
	public class TimelineAlertsReportItem
	{
		private readonly Dictionary<int, ReportGroup> _groupsById = new Dictionary<int, ReportGroup>();
		private readonly Dictionary<string, ReportGroup> _groupsByKey = new Dictionary<string, ReportGroup>(StringComparer.OrdinalIgnoreCase);
		private readonly Dictionary<int, ReportGroupList> _groupListsById = new Dictionary<int, ReportGroupList>();
		private readonly Dictionary<string, ReportGroupList> _groupListsByKey = new Dictionary<string, ReportGroupList>(StringComparer.OrdinalIgnoreCase);
		private readonly HashSet<string> _missingGroupKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		private readonly HashSet<string> _missingGroupListKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

		/// <summary>Keeps the group unless a version with the same or a later change sequence is cached; a previous key of the group is dropped.</summary>
		public void CacheIfUpdated(ReportGroup group)
		{
			var cachedGroup = _groupsById.GetValueOrDefault(group.GroupId);
			if (cachedGroup != null && cachedGroup.CurrentChangeId.Sequence >= group.CurrentChangeId.Sequence)
			{
				return;
			}

			if (cachedGroup != null && _groupsByKey.GetValueOrDefault(cachedGroup.Key) == cachedGroup)
			{
				_groupsByKey.Remove(cachedGroup.Key);
			}

			_groupsById[group.GroupId] = group;
			_groupsByKey[group.Key] = group;
			_missingGroupKeys.Remove(group.Key);
		}

		/// <summary>Keeps the group list unless a version with the same or a later change sequence is cached; a previous key of the list is dropped.</summary>
		public void CacheIfUpdated(ReportGroupList groupList)
		{
			var cachedGroupList = _groupListsById.GetValueOrDefault(groupList.GroupListId);
			if (cachedGroupList != null && cachedGroupList.CurrentChangeId.Sequence >= groupList.CurrentChangeId.Sequence)
			{
				return;
			}

			if (cachedGroupList != null && _groupListsByKey.GetValueOrDefault(cachedGroupList.Key) == cachedGroupList)
			{
				_groupListsByKey.Remove(cachedGroupList.Key);
			}

			_groupListsById[groupList.GroupListId] = groupList;
			_groupListsByKey[groupList.Key] = groupList;
			_missingGroupListKeys.Remove(groupList.Key);
		}

		public ReportGroup GetGroupOrDefault(string key)
		{
			return _groupsByKey.GetValueOrDefault(key);
		}

		public ReportGroup GetGroupOrDefault(int groupId)
		{
			return _groupsById.GetValueOrDefault(groupId);
		}

		public ReportGroupList GetGroupListOrDefault(string key)
		{
			return _groupListsByKey.GetValueOrDefault(key);
		}

		public bool IsCachedDefaultGroupValue(string key)
		{
			return _missingGroupKeys.Contains(key);
		}

		/// <summary>Remembers that the report has no group with the key, until a group with it is cached.</summary>
		public void CacheDefaultGroupValue(string key)
		{
			_missingGroupKeys.Add(key);
		}

		public bool IsCachedDefaultGroupListValue(string key)
		{
			return _missingGroupListKeys.Contains(key);
		}

		/// <summary>Remembers that the report has no group list with the key, until a group list with it is cached.</summary>
		public void CacheDefaultGroupListValue(string key)
		{
			_missingGroupListKeys.Add(key);
		}
	}
}
