/*
 * Reads the stored entity reports and the report timeline of a report, and, for the report under a
 * timeline publish key, its folders, groups and group lists, looked up by numeric ids or by string
 * keys. A report is deleted by its publish key together with a timestamp.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Reporting
{
    /// <summary>The reports and the timelines, folders, groups and group lists stored for them.</summary>
    public interface IEntityReportDatabase
    {
        Task<ReportTimeline> GetTimelineAsync(Report report, CancellationToken cancellationToken);
        Task<Report[]> GetReportsAsync(CancellationToken cancellationToken);
        Task<Report> GetReportAsync(string timelinePublishKey, CancellationToken cancellationToken);
        Task DeleteReportAsync(string timelinePublishKey, RandomSequence timestamp, CancellationToken cancellationToken);
        Task<ReportFolder[]> GetFoldersAsync(string timelinePublishKey, int[] folderIds, CancellationToken cancellationToken);
        Task<ReportGroup[]> GetGroupsAsync(string timelinePublishKey, int[] groupIds, CancellationToken cancellationToken);
        /// <summary>
        /// An overload taking string keys instead of numeric ids.
        /// </summary>
        Task<ReportGroup[]> GetGroupsAsync(string timelinePublishKey, string[] groupKeys, CancellationToken cancellationToken);
        Task<ReportGroupList[]> GetGroupListsAsync(string timelinePublishKey, int[] groupListIds, CancellationToken cancellationToken);
        Task<ReportGroupList[]> GetGroupListsAsync(string timelinePublishKey, string[] groupListKeys, CancellationToken cancellationToken);
        /// <summary>
        /// Takes group ids, not group list ids, and returns group lists.
        /// </summary>
        Task<ReportGroupList[]> GetGroupListsContainingGroupIdsAsync(string timelinePublishKey, int[] groupIds, CancellationToken cancellationToken);
    }
}
