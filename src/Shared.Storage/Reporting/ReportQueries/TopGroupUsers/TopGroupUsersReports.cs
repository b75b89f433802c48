/*
 * Builds a ranked list of hour totals for a report, grouped by team, user or device source.
 * GetAsync turns any requested group keys into common ids and then picks one grouping method from
 * query.GroupBy. Each grouping method gets seconds per timeline publish key through
 * GetTotalSecondsByTimelinePublishKeyAsync and maps the keys back to the query's timelines. It
 * then converts seconds to hours, sums them per bucket, sorts descending and keeps the first
 * MaxResultCount rows. No state is kept between calls beyond the two injected services.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Reporting.ActivityReport;
using Shared.Storage.Reporting.CommonQueries;

namespace Shared.Storage.Reporting.ReportQueries.TopGroupUsers
{
    public class TopGroupUsersReports
    {
        readonly CommonReportingQueries _commonReportingQueries;
        readonly IActivityReportDatabase _activityReportDatabase;

        public TopGroupUsersReports(CommonReportingQueries commonReportingQueries, IActivityReportDatabase activityReportDatabase)
        {
            this._commonReportingQueries = commonReportingQueries;
            this._activityReportDatabase = activityReportDatabase;
        }

        public async Task<TopGroupUserViewModel[]> GetAsync(GetTopGroupUsersQuery query, CancellationToken cancellationToken)
        {
            // A null group type is rejected up front, because it is cast to byte when keys are
            // built and to ReportGroupType for the database query.
            if (query.ReportQuery.GroupType == null)
                throw new ArgumentException(nameof(ReportGroupType), query.ReportQuery.GroupType.ToString());

            // Each requested group key is hashed and paired with the group type as a byte. The
            // projection is lazy and runs only when the database call enumerates it.
            var groupKeys = query.GroupKeys?.Select(k =>
            {
                return new ActivityReportCommonKey(
                    (byte)query.ReportQuery.GroupType,
                    ReportHelper.CreateKeyHash(k));
            });
            // Tag keys resolve through the group-list lookup and other types through the group
            // lookup, and only the id values of the returned dictionary are kept. With no
            // GroupKeys, null is passed on as the id filter.
            var groupKeyIds = groupKeys == null ? null : (await (query.ReportQuery.GroupType == ReportGroupType.Tag ? _activityReportDatabase.GetCommonGroupListIdsAsync(groupKeys, cancellationToken) : _activityReportDatabase.GetCommonGroupIdsAsync(groupKeys, cancellationToken)).ConfigureAwait(false)).Values.ToArray();

            switch (query.GroupBy)
            {
                // All is handled the same way as Teams.
                case GroupByUnit.All:
                    return await GetByTeamsAsync(query, groupKeyIds, cancellationToken).ConfigureAwait(false);
                case GroupByUnit.Teams:
                    return await GetByTeamsAsync(query, groupKeyIds, cancellationToken).ConfigureAwait(false);
                case GroupByUnit.Users:
                    return await GetByUsersAsync(query, groupKeyIds, cancellationToken).ConfigureAwait(false);
                case GroupByUnit.Sources:
                    return await GetBySourcesAsync(query, groupKeyIds, cancellationToken).ConfigureAwait(false);
                default:
                    throw new ArgumentOutOfRangeException("Unknown value for query.GroupBy: " + query.GroupBy);
            }
        }

        async Task<TopGroupUserViewModel[]> GetBySourcesAsync(GetTopGroupUsersQuery query, int[] commonGroupIds, CancellationToken cancellationToken)
        {
            // ToDictionary throws if two timelines share a publish key. The indexer below throws
            // KeyNotFoundException for any returned key that is missing from this dictionary.
            var timelinesByPublishKey = query.ReportQuery.Timelines.ToDictionary(t => t.TimelinePublishKey);

            // Source ids combine device name and owner user id, so the same device name under two
            // owners stays two rows. Seconds become hours, e.g. 5400 s gives 1.5 h, and rows
            // sharing id and name are summed.
            var rawReport =
                from x in (await GetTotalSecondsByTimelinePublishKeyAsync(query, commonGroupIds, cancellationToken).ConfigureAwait(false))
                    .Select(kv => new { Timeline = timelinesByPublishKey[kv.Key], Value = kv.Value })
                    .Where(x => x.Timeline != null)
                    .Select(x => new { SourceId = TimelineDevice.CreateId(x.Timeline.DeviceName, x.Timeline.Owner.UserId), DeviceName = TimelineDevice.CreateName(x.Timeline.DeviceName, x.Timeline.Owner.DisplayName), TotalHours = (double)x.Value / (60 * 60) })
                group x.TotalHours by new { x.SourceId, x.DeviceName } into g
                select new TopGroupUserViewModel { Id = g.Key.SourceId, Name = g.Key.DeviceName, TotalHours = g.Sum() } into result
                orderby result.TotalHours descending
                select result;
            // Take yields an empty array for a count of zero or less, and all rows when fewer
            // exist.
            return rawReport.Take(query.MaxResultCount).ToArray();
        }

        async Task<TopGroupUserViewModel[]> GetByUsersAsync(GetTopGroupUsersQuery query, int[] commonGroupIds, CancellationToken cancellationToken)
        {
            var timelinesByPublishKey = query.ReportQuery.Timelines.ToDictionary(t => t.TimelinePublishKey);

            // Same pipeline as the by-source method, but it buckets on owner id and display name,
            // so all of one user's timelines add into a single row.
            var rawReport =
                from x in (await GetTotalSecondsByTimelinePublishKeyAsync(query, commonGroupIds, cancellationToken).ConfigureAwait(false))
                    .Select(kv => new { Timeline = timelinesByPublishKey[kv.Key], Value = kv.Value })
                    .Where(x => x.Timeline != null)
                    .Select(x => new { x.Timeline.Owner.UserId, x.Timeline.Owner.DisplayName, TotalHours = (double)x.Value / (60 * 60) })
                group x.TotalHours by new { x.UserId, x.DisplayName } into g
                select new TopGroupUserViewModel { Id = g.Key.UserId.ToString(), Name = g.Key.DisplayName, TotalHours = g.Sum() } into result
                orderby result.TotalHours descending
                select result;
            return rawReport.Take(query.MaxResultCount).ToArray();
        }

        async Task<TopGroupUserViewModel[]> GetByTeamsAsync(GetTopGroupUsersQuery query, int[] commonGroupIds, CancellationToken cancellationToken)
        {
            // Team membership supplied with the query is used as is; it is loaded from the
            // timelines only when it is null.
            var timelinesByTeam = query.ReportQuery.TimelinesByTeam ?? await _commonReportingQueries.GetTimelinesByTeamAsync(query.ReportQuery.Timelines, cancellationToken).ConfigureAwait(false);
            // Each publish key maps to every team whose timeline list holds a timeline with the
            // same TimelineKey. A timeline in no team maps to an empty array and contributes
            // nothing.
            var teamsByPublishKey = query.ReportQuery.Timelines.ToDictionary(t => t.TimelinePublishKey, t => timelinesByTeam.Where(te => te.Value.Any(tim => tim.TimelineKey == t.TimelineKey)).Select(te => te.Key).ToArray());
            // Keys not among the query's timelines are dropped here. A timeline in two teams adds
            // its full hours to both, so team totals can sum to more than the overall total.
            var rawReport = from x in (await GetTotalSecondsByTimelinePublishKeyAsync(query, commonGroupIds, cancellationToken).ConfigureAwait(false)).Where(kv => teamsByPublishKey.ContainsKey(kv.Key)).SelectMany(kv => teamsByPublishKey[kv.Key].Select(t => new { Team = t, TotalHours = (double)kv.Value / (60 * 60) }))
                            group x by x.Team into g
                            select new TopGroupUserViewModel { Id = g.Key.TeamId.ToString(), Name = g.Key.Name, TotalHours = g.Sum(t => t.TotalHours) } into result
                            orderby result.TotalHours descending
                            select result;
            return rawReport.Take(query.MaxResultCount).ToArray();
        }

        async Task<Dictionary<string, int>> GetTotalSecondsByTimelinePublishKeyAsync(GetTopGroupUsersQuery query, int[] commonGroupIds, CancellationToken cancellationToken)
        {
            // The hour query gets a flag that is true when any day of week or hour of day is
            // filtered out.
            var hourQueryByTable = _commonReportingQueries.GetHourQueryByTable(query.FromDate, query.ToDate, !query.IsAllDaysOfWeek() || !query.HoursOfDay.IsAllHoursOfDay(), query.ReportQuery.ShiftDayStart);
            if (query.ReportQuery.GroupType == null)
                throw new ArgumentException(nameof(ReportGroupType), query.ReportQuery.GroupType.ToString());

            // Passes the query's publish keys, the common id filter, the day and hour filters and
            // the shift day start, and returns seconds keyed by timeline publish key.
            return await _activityReportDatabase.GetTotalSecondsByTimelinePublishKeysAsync(query.ReportQuery.GetTimelinePublishKeys(), commonGroupIds, (ReportGroupType)query.ReportQuery.GroupType, hourQueryByTable, query.DaysOfWeek, query.HoursOfDay, query.ReportQuery.ShiftDayStart, cancellationToken).ConfigureAwait(false);
        }

    }
}
