using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Reporting;
using Shared.Storage.Timelines;

namespace Shared.Storage.TimelineEntities
{
    /// <summary>Reads the groups of a timeline from the timeline's report.</summary>
    public class GroupReader
    {
        private readonly IEntityReportDatabase _entityReportDatabase;

        public GroupReader(IEntityReportDatabase entityReportDatabase)
        {
            _entityReportDatabase = entityReportDatabase;
        }

        /// <summary>The groups with the given keys (compared ignoring case); missing keys are left out. The reader keeps no cache, so <paramref name="invalidateCache"/> changes nothing.</summary>
        public async Task<GroupReaderResult<string>> GetGroupsAsync(Timeline timeline, string[] groupKeys, bool invalidateCache, CancellationToken cancellationToken)
        {
            var groupsByKey = new Dictionary<string, ReportGroup>(StringComparer.OrdinalIgnoreCase);
            if (groupKeys.Length == 0)
            {
                return new GroupReaderResult<string>(groupsByKey);
            }

            foreach (var group in await _entityReportDatabase.GetGroupsAsync(timeline.PublishKey, groupKeys, cancellationToken).ConfigureAwait(false))
            {
                groupsByKey[group.Key] = group;
            }

            return new GroupReaderResult<string>(groupsByKey);
        }

        /// <summary>The groups with the given ids; missing ids are left out. The reader keeps no cache, so <paramref name="invalidateCache"/> changes nothing.</summary>
        public async Task<GroupReaderResult<int>> GetGroupsAsync(Timeline timeline, int[] groupIds, bool invalidateCache, CancellationToken cancellationToken)
        {
            var groupsById = new Dictionary<int, ReportGroup>();
            if (groupIds.Length == 0)
            {
                return new GroupReaderResult<int>(groupsById);
            }

            foreach (var group in await _entityReportDatabase.GetGroupsAsync(timeline.PublishKey, groupIds, cancellationToken).ConfigureAwait(false))
            {
                groupsById[group.GroupId] = group;
            }

            return new GroupReaderResult<int>(groupsById);
        }
    }
}
