/*
 * Storage operations of activity reports: applying an update, deleting data before a minimum time,
 * collecting garbage for report group types, reading active time activities and common groups, and
 * summing group times. The time queries share one set of filters: timeline publish keys, hour
 * queries by table, days of week, hours of day and a day start shift. Common ids link the groups
 * and group lists of different reports through ActivityReportCommonKey.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Reporting.CommonQueries;

namespace Shared.Storage.Reporting.ActivityReport
{
    public interface IActivityReportDatabase
    {
        /// <summary>
        /// The narrower report databases reached through this one.
        /// </summary>
        IEntityReportDatabase EntityReportDatabase { get; }
        EnvironmentReporting.IEnvironmentReportDatabase EnvironmentReportDatabase { get; }
        UserReporting.IUserReportDatabase UserReportDatabase { get; }
        TeamReporting.ITeamReportDatabase TeamReportDatabase { get; }
        CategoryReporting.ICategoryReportDatabase CategoryReportDatabase { get; }
        Task<Report> DeleteBeforeMinTimeAsync(Report report, DateTime? minTime, CancellationToken cancellationToken);
        Task<Report> UpdateAsync(ActivityReportUpdate update, CancellationToken cancellationToken);
        Task CollectGarbageAsync(ReportGroupType[] reportGroupTypes, CancellationToken cancellationToken);
        /// <summary>
        /// Results are keyed by timeline publish key.
        /// </summary>
        Task<Dictionary<string, ActiveTimeActivity[]>> GetActiveTimeActivitiesAsync(string[] timelinePublishKeys, DateTime fromTime, DateTime toTime, CancellationToken cancellationToken);
        Task<Dictionary<ActivityReportCommonKey, int>> GetCommonGroupIdsAsync(IEnumerable<ActivityReportCommonKey> commonKeys, CancellationToken cancellationToken);
        Task<Dictionary<ActivityReportCommonKey, int>> GetCommonGroupListIdsAsync(IEnumerable<ActivityReportCommonKey> commonKeys, CancellationToken cancellationToken);
        /// <summary>
        /// Sums seconds per timeline publish key, limited to the given common group ids and one
        /// report group type.
        /// </summary>
        Task<Dictionary<string, int>> GetTotalSecondsByTimelinePublishKeysAsync(string[] timelinePublishKeys, int[] commonGroupIds, ReportGroupType reportGroupType,
            Dictionary<TableHourQueryKey, TableHourQuery[]> hourQueryByTable, DayOfWeek[] daysOfWeek, int[] hoursOfDay, int dayStartShift, CancellationToken cancellationToken);
        Task<double> GetGroupTotalHoursAsync(string[] timelinePublishKeys, ReportGroupType reportGroupType, Dictionary<TableHourQueryKey, TableHourQuery[]> hourQueryByTable,
            DayOfWeek[] daysOfWeek, int[] hoursOfDay, int dayStartShift, CancellationToken cancellationToken);
        Task<Dictionary<int, double>> GetTopGroupsTotalHoursByKeyAsync(string[] timelinePublishKeys, ReportGroupType reportGroupType, int? maxResultCount,
            Dictionary<TableHourQueryKey, TableHourQuery[]> hourQueryByTable, DayOfWeek[] daysOfWeek, int[] hoursOfDay, int dayStartShift, CancellationToken cancellationToken);
        /// <summary>
        /// Read common groups and group lists by common id; SqlActivityReportCache can hold rows
        /// already read.
        /// </summary>
        Task<ActivityReportCommonGroup[]> GetCommonGroupsAsync(IEnumerable<int> commonIds, CancellationToken cancellationToken);
        Task<ActivityReportCommonGroupList[]> GetCommonGroupListsAsync(IEnumerable<int> commonIds, CancellationToken cancellationToken);
    }
}
