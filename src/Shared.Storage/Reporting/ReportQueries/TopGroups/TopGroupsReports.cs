/*
 * Produces the top groups report: overall hours for a set of timelines and the largest groups by
 * hours, each filled with display details and its share of the total. GetAsync fetches both totals
 * from the activity database with the same hour query and filters, and keys the rows by common id.
 * It then fills details through one of two methods, depending on whether the group type is Tag.
 * Finally it sorts the rows by hours and then by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Tags;
using Shared.Storage.Reporting.ActivityReport;
using Shared.Storage.Reporting.CommonQueries;

namespace Shared.Storage.Reporting.ReportQueries.TopGroups
{
    /// <summary>
    /// Row of the top groups report. CommonId and TotalHours come from the hour query, and the
    /// other fields are set only when a matching detail record is found.
    /// </summary>
    public class GroupReportResult
    {
        public int CommonId { get; set; }
        public string Key { get; set; }
        public string Name { get; set; }
        public string Color { get; set; }
        public double TotalHours { get; set; }
        public double HourPercentage { get; set; }
        public ReportGroupType ReportGroupType { get; set; }
    }

    public class TopGroupsReports
    {
        readonly CommonReportingQueries _commonReportingQueries;
        readonly IActivityReportDatabase _activityReportDatabase;

        public TopGroupsReports(CommonReportingQueries commonReportingQueries, IActivityReportDatabase activityReportDatabase)
        {
            this._commonReportingQueries = commonReportingQueries;
            this._activityReportDatabase = activityReportDatabase;
        }

        public async Task<TopGroupsReportsResult> GetAsync(GetTopGroupsQuery query, CancellationToken cancellationToken)
        {
            // The profiler scope wraps the whole call and ends when the block exits, including on
            // early return or exception.
            using (Profiler.Task("TopGroupReports.GetAsync"))
            {
                var timelinePublishKeys = query.ReportQuery.GetTimelinePublishKeys();
                // With no timelines selected, an empty list is returned and TotalHours stays 0
                // without any database query.
                if (timelinePublishKeys.Length == 0)
                    return new TopGroupsReportsResult { GroupReportResults = new GroupReportResult[0] };

                var hourQueryByTable = _commonReportingQueries.GetHourQueryByTable(query.FromDate, query.ToDate, !query.IsAllDaysOfWeek() || !query.HoursOfDay.IsAllHoursOfDay(), query.ReportQuery.ShiftDayStart);
                if (query.ReportQuery.GroupType == null)
                    throw new ArgumentException(nameof(ReportGroupType), query.ReportQuery.GroupType.ToString());

                // Both queries share the same hour query and day and hour filters, so the overall
                // total and per-group hours are measured alike. The MaxResultCount limit goes only
                // to the per-group query.
                var totalHours = await _activityReportDatabase.GetGroupTotalHoursAsync(timelinePublishKeys, (ReportGroupType)query.ReportQuery.GroupType, hourQueryByTable, query.DaysOfWeek, query.HoursOfDay, query.ReportQuery.ShiftDayStart, cancellationToken).ConfigureAwait(false);
                var hours = await _activityReportDatabase.GetTopGroupsTotalHoursByKeyAsync(timelinePublishKeys, (ReportGroupType)query.ReportQuery.GroupType, query.MaxResultCount, hourQueryByTable, query.DaysOfWeek, query.HoursOfDay, query.ReportQuery.ShiftDayStart, cancellationToken).ConfigureAwait(false);
                // Keyed by common id so that detail records can be matched back.
                var groups = hours.ToDictionary(x => x.Key, x => new GroupReportResult { CommonId = x.Key, TotalHours = x.Value });
                if (query.ReportQuery.GroupType == ReportGroupType.Tag)
                    await FillTagsWithDetails(groups, totalHours, (ReportGroupType)query.ReportQuery.GroupType, cancellationToken).ConfigureAwait(false);
                else
                    await FillGroupsWithDetails(groups, totalHours, (ReportGroupType)query.ReportQuery.GroupType, cancellationToken).ConfigureAwait(false);
                // Ties in hours are ordered by name. Groups that got no detail record keep a null
                // Name.
                return new TopGroupsReportsResult { GroupReportResults = groups.Values.OrderByDescending(g => g.TotalHours).ThenBy(g => g.Name).ToArray(), TotalHours = totalHours };
            }
        }

        async Task FillGroupsWithDetails(Dictionary<int, GroupReportResult> groups, double totalHours, ReportGroupType reportGroupType, CancellationToken cancellationToken)
        {
            if (groups.Count == 0)
                return;

            // Detail records whose id is not in the dictionary are ignored, and groups without a
            // record keep default fields.
            foreach (var groupDetail in await _activityReportDatabase.GetCommonGroupsAsync(groups.Keys, cancellationToken).ConfigureAwait(false))
            {
                if (groups.TryGetValue(groupDetail.CommonId, out var group))
                {
                    group.Key = groupDetail.Key;
                    group.Name = groupDetail.Name;
                    group.Color = groupDetail.Color;
                    // The share is a fraction, not a percent: 2.5 of 10 total hours gives 0.25. A
                    // total of 0 makes this double division yield NaN or infinity.
                    group.HourPercentage = group.TotalHours / totalHours;
                    group.ReportGroupType = reportGroupType;
                }
            }
        }

        async Task FillTagsWithDetails(Dictionary<int, GroupReportResult> groupLists, double totalHours, ReportGroupType reportGroupType, CancellationToken cancellationToken)
        {
            if (groupLists.Count == 0)
                return;

            foreach (var groupListDetail in await _activityReportDatabase.GetCommonGroupListsAsync(groupLists.Keys, cancellationToken).ConfigureAwait(false))
            {
                if (groupLists.TryGetValue(groupListDetail.CommonId, out var group))
                {
                    // The color is derived from the first single tag of the combination, so
                    // combinations that start with the same tag pass the same input to the color
                    // generator. First throws if the combination yields no tag.
                    var firstTag = TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(groupListDetail.Key).First();
                    group.Key = groupListDetail.Key;
                    // Tag lists have no separate name, so the key doubles as the display name.
                    group.Name = groupListDetail.Key;
                    group.Color = ColorHelper.ToRgbString(RandomColorGenerator.GetRandomColor(firstTag));
                    group.HourPercentage = group.TotalHours / totalHours;
                    group.ReportGroupType = reportGroupType;
                }
            }
        }
    }

    /// <summary>
    /// Pairs the sorted rows with the overall hours used as the base for HourPercentage.
    /// </summary>
    public class TopGroupsReportsResult
    {
        public GroupReportResult[] GroupReportResults { get; set; }
        public double TotalHours { get; set; }
    }
}
