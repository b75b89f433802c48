using System.Collections.Generic;
using Shared.Storage.Reporting;

namespace Shared.Storage.TimelineEntities
{
    /// <summary>The group lists found, by key, and the groups of those lists, by id.</summary>
    public class GroupListReaderResult
    {
        public Dictionary<string, ReportGroupList> GroupLists { get; }
        public Dictionary<int, ReportGroup> Groups { get; }

        public GroupListReaderResult(Dictionary<string, ReportGroupList> groupLists, Dictionary<int, ReportGroup> groups)
        {
            GroupLists = groupLists;
            Groups = groups;
        }
    }
}
