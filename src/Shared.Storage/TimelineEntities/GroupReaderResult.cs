using System.Collections.Generic;
using Shared.Storage.Reporting;

namespace Shared.Storage.TimelineEntities
{
    /// <summary>The groups found, by the key or id they were asked for.</summary>
    public class GroupReaderResult<TKey>
    {
        public Dictionary<TKey, ReportGroup> Groups { get; }

        public GroupReaderResult(Dictionary<TKey, ReportGroup> groups)
        {
            Groups = groups;
        }
    }
}
