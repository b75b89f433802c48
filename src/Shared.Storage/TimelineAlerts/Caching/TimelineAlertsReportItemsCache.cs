/*
 * Keeps an in-memory cache of report groups and group lists for each timeline key, filled by
 * Update or as a side effect of lookups. Each lookup first takes what the timeline's cache item
 * already holds, fetches only the rest through the group or group list reader, and stores whatever
 * comes back. Key-based lookups also record keys that came back empty, so later calls do not fetch
 * them again. Group list lookups then resolve every list's group ids through the id-based group
 * lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Helpers;
using Shared.Storage.Reporting;
using Shared.Storage.TimelineEntities;
using Shared.Storage.Timelines;

namespace Shared.Storage.TimelineAlerts.Caching
{
	public class TimelineAlertsReportItemsCache
	{
		private readonly GroupReader _groupReader;
		private readonly GroupListReader _groupListReader;
		/// <summary>
		/// Timeline keys use the default case-sensitive comparer, unlike the case-insensitive group
		/// and group list keys.
		/// </summary>
		private readonly Dictionary<string, TimelineAlertsReportItem> _alertReportItemsCacheByTimelineKey = new Dictionary<string, TimelineAlertsReportItem>();
		
		public TimelineAlertsReportItemsCache(GroupReader groupReader, GroupListReader groupListReader)
		{
			_groupReader = groupReader;
			_groupListReader = groupListReader;
		}

		/// <summary>
		/// Creates and stores an empty item on first access, so callers never receive null; entries
		/// are never removed.
		/// </summary>
		private TimelineAlertsReportItem this[string timelineKey]
		{
			get
			{
				var cache = _alertReportItemsCacheByTimelineKey.GetValueOrDefault(timelineKey);
				if (cache != null)
				{
					return cache;
				}

				_alertReportItemsCacheByTimelineKey[timelineKey] = new TimelineAlertsReportItem();
				return _alertReportItemsCacheByTimelineKey[timelineKey];
			}
		}

		/// <summary>
		/// Hands every supplied group and group list to the timeline's cache item, which decides
		/// through CacheIfUpdated whether to store it.
		/// </summary>
		public void Update(string timelineKey, ReportGroup[] groups, ReportGroupList[] groupLists)
		{
			var alertReportItemCache = this[timelineKey];
			groups.Each(g => alertReportItemCache.CacheIfUpdated(g));
			groupLists.Each(gl => alertReportItemCache.CacheIfUpdated(gl));
		}
        
		public async Task<Dictionary<string, ReportGroup>> GetAndCacheGroupsAsync(string timelineKey, Timeline timeline, string[] groupKeys, CancellationToken cancellationToken)
		{
			var alertReportItemCache = this[timelineKey];
			
			// Duplicate keys are merged ignoring case, and the first spelling becomes the
			// dictionary key, e.g. "Work" and "work" give one entry "Work".
			var groupsByKey = groupKeys.Distinct(StringComparer.OrdinalIgnoreCase).ToDictionary(
				key => key, key => alertReportItemCache.GetGroupOrDefault(key), StringComparer.OrdinalIgnoreCase);
			
			// Keys already recorded as missing are left out, so a known-absent group is not
			// requested again; the reader is still called even when this array is empty.
			var groupKeysToFetch = groupsByKey
				.Where(x => x.Value==null && !alertReportItemCache.IsCachedDefaultGroupValue(x.Key))
				.Select(x => x.Key)
				.ToArray();
				
			var fetchedGroupsResult = await _groupReader.GetGroupsAsync(timeline, groupKeysToFetch, false, cancellationToken).ConfigureAwait(false);

			foreach (var group in fetchedGroupsResult.Groups.Select(x => x.Value))
			{
				// The result dictionary ignores case, so a fetched key whose casing differs from
				// the requested one overwrites that entry.
				groupsByKey[group.Key] = group;
				alertReportItemCache.CacheIfUpdated(group);
			}

			// Every key still null after the fetch, including ones already marked missing, is
			// recorded as missing.
			var missingGroupsKeys = groupsByKey.Where(x => x.Value == null).Select(x => x.Key).ToArray();
			foreach (var missingGroupKey in missingGroupsKeys)
			{
				alertReportItemCache.CacheDefaultGroupValue(missingGroupKey);
			}
			
			return groupsByKey;
		}

		/// <summary>
		/// Unlike the key overload, this one records no missing marker, so an id that is not found
		/// is fetched again on every call.
		/// </summary>
		public async Task<Dictionary<int, ReportGroup>> GetAndCacheGroupsAsync(Timeline timeline, int[] groupIds, CancellationToken cancellationToken)
		{
			var alertReportItemCache = this[timeline.TimelineKey];
				
			var groupsById = groupIds.Distinct().ToDictionary(
				key => key, key => alertReportItemCache.GetGroupOrDefault(key));
				
			var groupIdsToFetch = groupsById.Where(x =>x.Value==null).Select(x => x.Key).ToArray();
			
			var fetchedGroupsResult = await _groupReader.GetGroupsAsync(timeline, groupIdsToFetch, false, cancellationToken).ConfigureAwait(false);
			
			foreach (var group in fetchedGroupsResult.Groups.Select(x => x.Value))
			{
				groupsById[group.GroupId] = group;
				alertReportItemCache.CacheIfUpdated(group);
			}

			return groupsById;
		}

		public async Task<Dictionary<string, (ReportGroupList groupList, ReportGroup[] groups)>> GetAndCacheGroupListsAsync(string timelineKey, Timeline timeline, string[] groupListKeys, CancellationToken cancellationToken)
		{
			var alertReportItemCache = this[timelineKey];
			
			var groupListsByKey = groupListKeys.Distinct(StringComparer.OrdinalIgnoreCase).ToDictionary(
				key => key, key => alertReportItemCache.GetGroupListOrDefault(key), StringComparer.OrdinalIgnoreCase);
			
			var groupListKeysToFetch = groupListsByKey
				.Where(x => x.Value==null && !alertReportItemCache.IsCachedDefaultGroupListValue(x.Key))
				.Select(x => x.Key)
				.ToArray();
			
			var fetchedGroupListResult = await _groupListReader.GetGroupListsAsync(timeline, groupListKeysToFetch, false, cancellationToken).ConfigureAwait(false);
			
			foreach (var groupList in fetchedGroupListResult.GroupLists.Select(x => x.Value))
			{
				groupListsByKey[groupList.Key] = groupList;
				alertReportItemCache.CacheIfUpdated(groupList);
			}

			var missingGroupsListKeys = groupListsByKey.Where(x => x.Value == null).Select(x => x.Key).ToArray();
			foreach (var missingGroupListKey in missingGroupsListKeys)
			{
				alertReportItemCache.CacheDefaultGroupListValue(missingGroupListKey);
			}

			// Groups returned together with the lists are cached first, so the id lookup below can
			// find them in the cache.
			foreach (var group in fetchedGroupListResult.Groups.Select(x => x.Value))
			{
				alertReportItemCache.CacheIfUpdated(group);
			}

			var groupIdsToFetch = groupListsByKey.Values
				.Where(x => x!=null)
				.SelectMany(gl => gl.GroupIds)
				.Distinct()
				.ToArray();
				
			var groupsById = await GetAndCacheGroupsAsync(timeline, groupIdsToFetch, cancellationToken).ConfigureAwait(false);
			return groupListsByKey.ToDictionary(
				gl => gl.Key,
				gl =>
				{
					// A group list that was not found maps to (null, null).
					if (gl.Value == null) return (null, null);
					
					var resultGroups = gl.Value.GroupIds
						.Select(gid => groupsById.GetValueOrDefault(gid))
						.ToArray();
					
					// The groups array is null if any id is unresolved, e.g. a list with ids 1, 2,
					// 3 where 3 is not found yields (list, null).
					return (gl.Value, resultGroups.All(g=>g!=null) ? resultGroups : null);
				});
		}
    }
}
