using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Reporting;
using Shared.Storage.Timelines;

namespace Shared.Storage.TimelineEntities
{
    /// <summary>Reads the group lists of a timeline, with their groups, from the timeline's report.</summary>
    public class GroupListReader
    {
        private readonly IEntityReportDatabase _entityReportDatabase;

        public GroupListReader(IEntityReportDatabase entityReportDatabase)
        {
            _entityReportDatabase = entityReportDatabase;
        }

        /// <summary>The group lists with the given keys (compared ignoring case) and their groups; missing keys are left out. The reader keeps no cache, so <paramref name="invalidateCache"/> changes nothing.</summary>
        public async Task<GroupListReaderResult> GetGroupListsAsync(Timeline timeline, string[] groupListKeys, bool invalidateCache, CancellationToken cancellationToken)
        {
            var groupListsByKey = new Dictionary<string, ReportGroupList>(StringComparer.OrdinalIgnoreCase);
            var groupsById = new Dictionary<int, ReportGroup>();
            if (groupListKeys.Length == 0)
            {
                return new GroupListReaderResult(groupListsByKey, groupsById);
            }

            foreach (var groupList in await _entityReportDatabase.GetGroupListsAsync(timeline.PublishKey, groupListKeys, cancellationToken).ConfigureAwait(false))
            {
                groupListsByKey[groupList.Key] = groupList;
            }

            var groupIds = groupListsByKey.Values.SelectMany(gl => gl.GroupIds).Distinct().ToArray();
            if (groupIds.Length == 0)
            {
                return new GroupListReaderResult(groupListsByKey, groupsById);
            }

            foreach (var group in await _entityReportDatabase.GetGroupsAsync(timeline.PublishKey, groupIds, cancellationToken).ConfigureAwait(false))
            {
                groupsById[group.GroupId] = group;
            }

            return new GroupListReaderResult(groupListsByKey, groupsById);
        }
    }
}
