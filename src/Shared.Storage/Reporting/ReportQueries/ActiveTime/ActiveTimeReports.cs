/*
 * Builds an active-time report by choosing how to group the query's timelines: one "All" group,
 * teams, devices (sources) or users. Each grouping yields an ActiveTimesParameters holding the
 * timelines keyed by publish key and each group's publish keys; if both maps are empty the result
 * has no groups. Otherwise GetActiveTimesAverageAsync fetches activities for all timelines in one
 * database call and works out active intervals per user within each group. It then splits those
 * intervals into hourly slices and turns them into per-group and per-day averages of start and end
 * time, totals and joined intervals.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Intervals;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Tags;
using Shared.Storage.Reporting.ActivityReport;
using Shared.Storage.Reporting.CommonQueries;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UserId = System.Int32;
using TimelinePublishKey = System.String;

namespace Shared.Storage.Reporting.ReportQueries.ActiveTime
{
    /// <summary>
    /// Stateless apart from its two injected dependencies, so one instance can serve repeated
    /// GetAsync calls.
    /// </summary>
    public class ActiveTimeReports
    {
        #region Fields

        /// <summary>
        /// Source of the activities, fetched once per report for every timeline key in the
        /// parameters.
        /// </summary>
        private readonly IActivityReportDatabase _activityReportDatabase;

        /// <summary>
        /// Resolves teams when the query has none precomputed, and the users behind the timelines
        /// for the user grouping.
        /// </summary>
        private readonly CommonReportingQueries _commonReportingQueries;

        #endregion

        #region Constructors

        public ActiveTimeReports(IActivityReportDatabase activityReportDatabase, CommonReportingQueries commonReportingQueries)
        {
            _activityReportDatabase = activityReportDatabase;
            _commonReportingQueries = commonReportingQueries;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Runs inside a profiling scope named after the grouping; an empty result still carries
        /// the requested from and to dates.
        /// </summary>
        public async Task<GetActiveTimeResult> GetAsync(GetActiveTimeQuery query, CancellationToken cancellationToken)
        {
            using (Profiler.Task(string.Format("ActiveTimeReports.Get.{0}", query.GroupBy)))
            {
                var parameters = await GetActiveTimeParametersAsync(query, cancellationToken).ConfigureAwait(false);
                // AreEmpty needs both maps empty, so parameters with timelines but no groups still
                // go through the full calculation and yield no groups.
                if (parameters.AreEmpty)
                {
                    return new GetActiveTimeResult(query.FromDate, query.ToDate, new GetActiveTimeGroup[0]);
                }

                return await GetActiveTimesAverageAsync(query, parameters, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Picks the grouping strategy from GroupBy; any value other than the four handled ones
        /// throws.
        /// </summary>
        private async Task<ActiveTimesParameters> GetActiveTimeParametersAsync(GetActiveTimeQuery query, CancellationToken cancellationToken)
        {
            if (query.GroupBy == GroupByUnit.General)
            {
                return GetActiveTimesParametersByNothing(query.ReportQuery);
            }

            if (query.GroupBy == GroupByUnit.Teams)
            {
                return await GetActiveTimesParametersByTeamsAsync(query.ReportQuery, cancellationToken).ConfigureAwait(false);
            }

            if (query.GroupBy == GroupByUnit.Sources)
            {
                return GetActiveTimesParametersByTimelines(query.ReportQuery);
            }

            if (query.GroupBy == GroupByUnit.Users)
            {
                return GetActiveTimesParametersByUsers(query.ReportQuery);
            }

            throw new ArgumentOutOfRangeException("Unknown groupBy value: " + query.GroupBy);
        }

        /// <summary>
        /// The single group has no GroupId and holds every timeline key; ToDictionary throws if two
        /// timelines share a publish key.
        /// </summary>
        private ActiveTimesParameters GetActiveTimesParametersByNothing(CommonReportQuery reportQuery)
        {
            var parameters = new ActiveTimesParameters
            {
                Timelines = reportQuery.Timelines.ToDictionary(t => t.TimelinePublishKey)
            };

            // Grouping by owner and then flattening keeps every key but places each user's keys
            // next to each other.
            var timelineKeysByUser = parameters.Timelines.Values.GroupBy(t => t.Owner.UserId)
                .ToDictionary(g => g.Key, g => g.Select(t => t.TimelinePublishKey).ToArray());
            parameters.GroupTimelinePublishKeys = new Dictionary<ActiveTimeGroup, TimelinePublishKey[]>
            {
                { new ActiveTimeGroup { Name = "All" }, timelineKeysByUser.Values.SelectMany(keys => keys).ToArray() }
            };

            return parameters;
        }

        private async Task<ActiveTimesParameters> GetActiveTimesParametersByTeamsAsync(CommonReportQuery reportQuery, CancellationToken cancellationToken)
        {
            // A precomputed team map on the query is preferred over asking CommonReportingQueries.
            var timelinesByTeam = reportQuery.TimelinesByTeam ?? await _commonReportingQueries.GetTimelinesByTeamAsync(reportQuery.Timelines, cancellationToken).ConfigureAwait(false);
            // With no teams the parameters are left empty, so GetAsync returns a result with no
            // groups instead of one with an empty timeline map.
            if (timelinesByTeam.Count == 0)
            {
                return new ActiveTimesParameters();
            }

            // A timeline listed under several teams contributes its key to each of those groups.
            return new ActiveTimesParameters
            {
                Timelines = reportQuery.Timelines.ToDictionary(t => t.TimelinePublishKey),
                GroupTimelinePublishKeys = timelinesByTeam.ToDictionary(kv => new ActiveTimeGroup { GroupId = kv.Key.TeamId.ToString(), Name = kv.Key.Name }, kv => kv.Value.Select(t => t.TimelinePublishKey).ToArray())
            };
        }

        private ActiveTimesParameters GetActiveTimesParametersByUsers(CommonReportQuery reportQuery)
        {
            var users = _commonReportingQueries.GetUsers(reportQuery.Timelines);
            var parameters = new ActiveTimesParameters
            {
                Timelines = reportQuery.Timelines.ToDictionary(t => t.TimelinePublishKey)
            };
            // Owner ids are turned into strings so they can be looked up by the group's string
            // GroupId below.
            var timelineKeysByOwnerId = parameters.Timelines.Values.GroupBy(t => t.Owner.UserId)
                .ToDictionary(g => g.Key.ToString(), g => g.Select(t => t.TimelinePublishKey).ToArray());
            // Users that own none of the query's timelines are dropped, so every user group has at
            // least one key.
            parameters.GroupTimelinePublishKeys = users.Where(u => timelineKeysByOwnerId.ContainsKey(u.UserId.ToString()))
                .Select(u => new ActiveTimeGroup { GroupId = u.UserId.ToString(), Name = u.DisplayName }).ToDictionary(t => t, t => timelineKeysByOwnerId[t.GroupId]);

            return parameters;
        }

        private ActiveTimesParameters GetActiveTimesParametersByTimelines(CommonReportQuery reportQuery)
        {
            var parameters = new ActiveTimesParameters
            {
                Timelines = reportQuery.Timelines.ToDictionary(t => t.TimelinePublishKey)
            };

            // Timelines sharing a device id built from device name and owner id form one source
            // group, named from the device name and owner display name.
            parameters.GroupTimelinePublishKeys = parameters.Timelines.Values.GroupBy(t => new { SourceId = TimelineDevice.CreateId(t.DeviceName, t.Owner.UserId), DeviceName = TimelineDevice.CreateName(t.DeviceName, t.Owner.DisplayName) },
                    t => t.TimelinePublishKey)
                .ToDictionary(g => new ActiveTimeGroup { GroupId = g.Key.SourceId, Name = g.Key.DeviceName }, g => g.ToArray());

            return parameters;
        }

        /// <summary>
        /// Clips the interval to the report window, then emits one ActiveTime per hour from the
        /// start hour through the end hour, each carrying seconds from that hour's start, between 0
        /// and 3600. For 09:40–11:15 the 09:00 hour gets 2400–3600, 10:00 gets 0–3600 and 11:00
        /// gets 0–900.
        /// </summary>
        private IEnumerable<ActiveTime> CreateActiveTimes(int userId, Interval<DateTime> activityInterval, DateTime fromTime, DateTime toTime)
        {
            var activityStartTime = SharedDateTimeHelper.GetMaxTime(fromTime, activityInterval.Start);
            var activityEndTime = SharedDateTimeHelper.GetMinTime(toTime, activityInterval.End);

            Func<Hour, Interval<int>> getTimeInterval = hour =>
            {
                var startInterval = activityStartTime <= hour.StartDateTime ? 0 : Convert.ToInt32((activityStartTime - hour.StartDateTime).TotalSeconds);
                var endInterval = activityEndTime >= hour.EndDateTime ? 60 * 60 : Convert.ToInt32((activityEndTime - hour.StartDateTime).TotalSeconds);
                return Interval.Create(startInterval, endInterval);
            };
            return SharedDateTimeHelper.StartHour(activityStartTime).Through(SharedDateTimeHelper.EndHour(activityEndTime))
                .Select(h => new ActiveTime(userId, h, new[] { getTimeInterval(h) }));
        }

        private Interval<DateTime> CreateIntervalFromActivity(ActiveTimeActivity activityReportActivity)
        {
            return new Interval<DateTime>(activityReportActivity.StartTime, activityReportActivity.EndTime);
        }

        /// <summary>
        /// True when the expected tags are a case-insensitive prefix of the actual tags, in order:
        /// expected [A, B] matches actual [A, B, C] but not [A, C] or [A].
        /// </summary>
        private bool CompareStartingTags(string expectedTagCombination, string actualTagCombination)
        {
            var expectedTags = TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(expectedTagCombination);
            var actualTags = TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(actualTagCombination);
            if (expectedTags.Length > actualTags.Length)
            {
                return false;
            }

            return !expectedTags.Where((et, i) => !string.Equals(et, actualTags[i], StringComparison.OrdinalIgnoreCase)).Any();
        }

        /// <summary>
        /// Called once with active true and once with false; for a known activity the two calls
        /// give opposite answers, so it lands in exactly one of the tag or away lists.
        /// </summary>
        private bool IsActiveTag(ActiveTimeActivity activity, string[] activeTagCombinations, bool inverseActiveTagCombinations, bool active)
        {
            // unknown activities are not active
            var isKnown = activity.GroupListId.HasValue;
            if (!isKnown)
            {
                return false;
            }

            // if we don't have any tags, everything is active, but unknown activities
            if (activeTagCombinations == null || !activeTagCombinations.Any())
            {
                return active;
            }

            // if we have an inverse combination, check just for negation condition,
            // otherwise check for any tag that should be active
            if (inverseActiveTagCombinations && active || !inverseActiveTagCombinations && !active)
            {
                return activeTagCombinations.All(tc => !CompareStartingTags(tc, activity.Name));
            }

            return activeTagCombinations.Any(tc => CompareStartingTags(tc, activity.Name));
        }

        private Interval<DateTime>[] CalculateIntervals(ActiveTimeActivity[] activities, string[] activeTagCombinations, bool inverseActiveTagCombinations)
        {
            // Untagged activities count as active unless IsActive is explicitly false, so a null
            // IsActive is treated as active.
            var activeIntervals = activities.Where(a => a.IsActive != false && !a.GroupListId.HasValue).Select(CreateIntervalFromActivity).ToArray();
            // Known (tagged) activities are split by the tag combinations into active-tag and away
            // lists before ActiveTimeCalc combines all three.
            var tagIntervals = activities.Where(a => IsActiveTag(a, activeTagCombinations, inverseActiveTagCombinations, active: true)).Select(CreateIntervalFromActivity).ToArray();
            var awayIntervals = activities.Where(a => IsActiveTag(a, activeTagCombinations, inverseActiveTagCombinations, active: false)).Select(CreateIntervalFromActivity).ToArray();

            return ActiveTimeCalc.Calculate(activeIntervals, tagIntervals, awayIntervals);
        }

        private async Task<GetActiveTimeResult> GetActiveTimesAverageAsync(GetActiveTimeQuery query, ActiveTimesParameters parameters, CancellationToken cancellationToken)
        {
            var dayStartShift = query.ReportQuery.ShiftDayStart;
            // The window runs from the first hour of FromDate to the last hour of ToDate, both
            // moved by the day-start shift, so a shifted day is fetched whole.
            DateTime fromTime = (query.FromDate.StartHour() + dayStartShift).StartDateTime, toTime = (query.ToDate.EndHour() + dayStartShift).EndDateTime;
            Dictionary<TimelinePublishKey, ActiveTimeActivity[]> activitiesByTimelinePublishKey;
            // The database is skipped when there are no timelines to query.
            if (parameters.Timelines.Any())
            {
                activitiesByTimelinePublishKey = await _activityReportDatabase.GetActiveTimeActivitiesAsync(
                    parameters.Timelines.Keys.ToArray(),
                    fromTime, toTime, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                activitiesByTimelinePublishKey = new Dictionary<TimelinePublishKey, ActiveTimeActivity[]>();
            }

            // Within each group, fetched timelines whose key belongs to the group are grouped by
            // owner. Each owner's activities from all those timelines are merged, so intervals are
            // worked out once per user per group before being cut into hourly slices.
            var calculatedActiveTimesByUserByGroup = parameters.GroupTimelinePublishKeys.ToDictionary(group => group.Key,
                group =>
                {
                    var activitiesByUser = activitiesByTimelinePublishKey.Where(a => group.Value.Contains(a.Key)).GroupBy(g => parameters.Timelines[g.Key].Owner.UserId,
                        g => g.Value);

                    return activitiesByUser
                        .ToDictionary(g => g.Key, g => CalculateIntervals(g.SelectMany(a => a).ToArray(), query.ActiveTagCombinations, query.InverseActiveTagCombinations)
                            .SelectMany(i => CreateActiveTimes(g.Key, i, fromTime, toTime)).ToArray());
                });

            // Each group's results are found with the same ActiveTimeGroup instance used as the
            // dictionary key above.
            var groups = parameters.GroupTimelinePublishKeys.Select(g => CreateActiveTimeGroup(calculatedActiveTimesByUserByGroup[g.Key], query, g.Key, dayStartShift))
                .Where(vm => vm != null).ToArray();
            return new GetActiveTimeResult(query.FromDate, query.ToDate, groups);
        }

        /// <summary>
        /// Keeps non-empty hourly slices in the query's hours and weekdays and buckets them per
        /// user into days by moving each hour back by the shift. Days outside FromDate to ToDate,
        /// and those DayActivity rejects, are dropped.
        /// </summary>
        private static GetActiveTimeGroup CreateActiveTimeGroup(Dictionary<UserId, ActiveTime[]> activeTimesByUser, GetActiveTimeQuery query, ActiveTimeGroup group,
            int dayStartShift)
        {
            var dayActivities = activeTimesByUser.SelectMany(atimes => atimes.Value
                    .Where(at => query.IsWithinHourOfDay(at.Hour) && query.IsWithinDayOfWeek(at.Hour, dayStartShift) && at.ActiveEndTime > at.ActiveStartTime).GroupBy(at => (at.Hour - dayStartShift).Date)
                    .Where(at => at.Key >= query.FromDate && at.Key <= query.ToDate)
                    .Select(g => DayActivity.CreateValidOrDefault(g, dayStartShift, atimes.Key))
                    .Where(g => g != null))
                .ToArray();
            // Start and end times are averaged over all user-days and left null when there are
            // none. Convert.ToInt32 rounds halves to even, so averaging 3600 and 7201 gives 5400.5
            // and then 5400 seconds.
            return new GetActiveTimeGroup(group.GroupId, group.Name,
                dayActivities.Length == 0 ? (TimeSpan?)null : TimeSpan.FromSeconds(Convert.ToInt32(dayActivities.Average(at => at.StartTime))),
                dayActivities.Length == 0 ? (TimeSpan?)null : TimeSpan.FromSeconds(Convert.ToInt32(dayActivities.Average(at => at.EndTime))),
                dayActivities.GroupBy(a => a.Date)
                    .Select(g => new GetActiveTimeDay(g.Key,
                        TimeSpan.FromSeconds(Convert.ToInt32(g.Average(a => a.StartTime))),
                        TimeSpan.FromSeconds(Convert.ToInt32(g.Average(a => a.EndTime))),
                        TimeSpan.FromSeconds(g.Sum(a => a.TotalActiveTime)), TimeSpan.FromSeconds(g.Sum(a => a.TotalAwayTime)), g.Sum(a => a.AwayCount),
                        g.SelectMany(a => a.ActiveIntervals).JoinIntervals().Select(i => Interval.Create(TimeSpan.FromSeconds(i.Start), TimeSpan.FromSeconds(i.End))).ToArray(),
                        g.Select(a => a.UserId).Distinct().ToArray())).ToArray());
        }

        #endregion

        /// <summary>
        /// The parameterless constructor fills both maps with empty dictionaries, so AreEmpty never
        /// meets null unless an initializer sets a map to null.
        /// </summary>
        private class ActiveTimesParameters
        {
            #region Properties

            public Dictionary<TimelinePublishKey, CommonReportTimeline> Timelines { get; set; }

            public Dictionary<ActiveTimeGroup, TimelinePublishKey[]> GroupTimelinePublishKeys { get; set; }

            /// <summary>
            /// True only when there are neither timelines nor groups.
            /// </summary>
            public bool AreEmpty => Timelines.Count == 0 && GroupTimelinePublishKeys.Count == 0;

            #endregion

            #region Constructors

            public ActiveTimesParameters()
            {
                Timelines = new Dictionary<TimelinePublishKey, CommonReportTimeline>();
                GroupTimelinePublishKeys = new Dictionary<ActiveTimeGroup, TimelinePublishKey[]>();
            }

            #endregion
        }

        /// <summary>
        /// Has no equality override, so dictionaries key it by reference; lookups work only with
        /// the very instance created by the grouping methods.
        /// </summary>
        private class ActiveTimeGroup
        {
            #region Properties

            public string GroupId { get; set; }

            public string Name { get; set; }

            #endregion
        }
    }
}
