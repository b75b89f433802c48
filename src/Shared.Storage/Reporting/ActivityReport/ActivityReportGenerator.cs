/*
 * Keeps an activity report in step with a timeline's change log, one batch of changes at a time.
 * UpdateReportAsync converts raw changes into report changes and trims them to the report's
 * MinTime. It then builds an entity cache, and an activity cache that can add group lists to that
 * shared cache. From these it computes per-hour time deltas for groups and group lists and
 * per-hour activity time table entries, packs everything into one ActivityReportUpdate and writes
 * it through the database. The user, team, environment and category side reports are refreshed or
 * deleted in a fixed order around report updates. Group time is tracked only for the four group
 * types in ValidGroupTimeReportGroupTypes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Profiling;
using Shared.Storage.Multitenancy;
using Shared.Storage.Reporting.Entities;
using Shared.Storage.Reporting.EnvironmentReporting;
using Shared.Storage.Reporting.Generator;
using Shared.Storage.Reporting.TeamReporting;
using Shared.Storage.Reporting.UserReporting;
using Shared.Storage.Retention;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using Shared.Storage.Timelines.Diagnostics.Caching;
using Shared.Storage.Users.Caching;

namespace Shared.Storage.Reporting.ActivityReport
{
    /// <summary>
    /// Report generator for activities; it holds four side-report updaters that share the same root
    /// database.
    /// </summary>
    public class ActivityReportGenerator: IReportGenerator
    {
        /// <summary>
        /// Root activity report database; its sub-databases feed the four updaters and the entity
        /// report reads and writes.
        /// </summary>
        private readonly IActivityReportDatabase _database;

        private readonly ITimelineService _timelineService;

        /// <summary>
        /// Used only in UpdateReportAsync, to open a scope for the owner of the timeline being
        /// processed.
        /// </summary>
        private readonly TenantScopeFactory _tenantScopeFactory;

        /// <summary>
        /// Each updater is built once in the constructor over its own sub-database and cache, and
        /// lives as long as this generator.
        /// </summary>
        private readonly EnvironmentReportUpdater _environmentReportUpdater;
        private readonly UserReportUpdater _userReportUpdater;
        private readonly TeamReportUpdater _teamReportUpdater;
        private readonly Reporting.CategoryReporting.CategoryReportUpdater _categoryReportUpdater;

        /// <summary>
        /// The caches are not stored here; each is handed to the updater that needs it, so later
        /// cache access goes through those updaters.
        /// </summary>
        public ActivityReportGenerator(IActivityReportDatabase database, ITimelineService timelineService, UserCache userCache, TimelineEnvironmentCache timelineEnvironmentCache, Teams.Caching.TeamCache teamCache, Categories.Caching.CategoryCache categoryCache, Categories.Caching.CategoryGroupCache categoryGroupCache, TenantScopeFactory tenantScopeFactory)
        {
            _database = database;
            _timelineService = timelineService;
            _tenantScopeFactory = tenantScopeFactory;
            _environmentReportUpdater = new EnvironmentReportUpdater(database.EnvironmentReportDatabase, timelineEnvironmentCache);
            _userReportUpdater = new UserReportUpdater(database.UserReportDatabase, userCache);
            _teamReportUpdater = new TeamReportUpdater(database.TeamReportDatabase, teamCache);
            _categoryReportUpdater = new Reporting.CategoryReporting.CategoryReportUpdater(database.CategoryReportDatabase, categoryCache, categoryGroupCache);
        }

        public bool IsTimelineValid(Timeline timeline)
        {
            // A timeline is accepted only when its schema's base type is Group or GroupList; a
            // null BaseType makes the lifted comparison null, which is not true, so the result is
            // false.
            return timeline != null && timeline.Schema.Type.BaseType?.Name.IsAnyOf(
                ChangeLogSchemas.Group.Type.Name,
                ChangeLogSchemas.GroupList.Type.Name) == true;
        }

        public async Task<bool> DoesTimelineRequireUpdateAsync(Report report, Timeline timeline, CancellationToken cancellationToken)
        {
            using (Profiler.Task("ActivityReport.DoesTimelineRequireUpdate"))
            {
                // With no report yet, the timeline always needs a first update.
                if (report == null)
                    return true;

                var reportTimeline = await _database.EntityReportDatabase.GetTimelineAsync(report, cancellationToken).ConfigureAwait(false);
                // A report without a stored report timeline also needs updating; otherwise the
                // helper compares the stored report timeline with the live timeline.
                return reportTimeline == null || ReportGeneratorHelper.DoesReportTimelineRequireUpdate(reportTimeline, timeline);
            }
        }

        /// <summary>
        /// Plain pass-throughs to the entity report database.
        /// </summary>
        public Task<Report[]> GetReportsAsync(CancellationToken cancellationToken)
        {
            return _database.EntityReportDatabase.GetReportsAsync(cancellationToken);
        }
        public Task<Report> GetReportAsync(string timelinePublishKey, CancellationToken cancellationToken)
        {
            return _database.EntityReportDatabase.GetReportAsync(timelinePublishKey, cancellationToken);
        }

        public async Task BeforeUpdateReportsAsync(CancellationToken cancellationToken)
        {
            // The four updaters run one after another, each awaited before the next starts: user,
            // team, environment, then category.
            using (Profiler.Task("ActivityReport.BeforeUpdateReports"))
            {
                await _userReportUpdater.UpdateAsync(cancellationToken).ConfigureAwait(false);
                await _teamReportUpdater.UpdateAsync(cancellationToken).ConfigureAwait(false);
                await _environmentReportUpdater.UpdateAsync(cancellationToken).ConfigureAwait(false);
                await _categoryReportUpdater.UpdateAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task BeforeDeleteAllReportsAsync(CancellationToken cancellationToken)
        {
            // Same order as BeforeUpdateReportsAsync, with deletion in place of update.
            using (Profiler.Task("ActivityReport.BeforeDeleteAllReportsAsync"))
            {
                await _userReportUpdater.DeleteAsync(cancellationToken).ConfigureAwait(false);
                await _teamReportUpdater.DeleteAsync(cancellationToken).ConfigureAwait(false);
                await _environmentReportUpdater.DeleteAsync(cancellationToken).ConfigureAwait(false);
                await _categoryReportUpdater.DeleteAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task<Report> DeleteBeforeMinTimeAsync(Report report, DateTime? minTime, CancellationToken cancellationToken)
        {
            using (Profiler.Task("ActivityReport.DeleteBeforeMinTime"))
            {
                // An unset MinTime is read as DateTime.MinValue, so any non-null minTime triggers
                // the delete. A null minTime makes the lifted comparison false, and the report is
                // returned unchanged.
                if (report.MinTime.GetValueOrDefault() < minTime)
                {
                    // The database performs the delete and returns the resulting report, which
                    // replaces the one passed in.
                    return await _database.DeleteBeforeMinTimeAsync(report, minTime, cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    return report;
                }
            }
        }

        public async Task<Report> UpdateReportAsync(Report report, Timeline timeline, Timelines.ChangeLogs.Change[] changes, CancellationToken cancellationToken)
        {
            using (Profiler.Task("ActivityReport.UpdateReport"))
            {
                // Everything below runs inside a tenant scope created for the timeline's owner;
                // disposing it ends the scope on return and on exceptions.
                using (_tenantScopeFactory.Create(timeline.OwnerId))
                {
                    var reportChanges = ReportGeneratorHelper.CreateReportChanges(changes);

                    // Activities before the report's MinTime are dropped before any cache or delta
                    // is built, so they add no time to the report.
                    if (report.MinTime.HasValue)
                        reportChanges.TrimActivitiesByMinTime(report.MinTime.Value);

                    // The entity cache has to exist before the activity cache, because
                    // CreateActivityCacheAsync reads its GroupListCache and may add to it.
                    var entityCache = await ReportGeneratorHelper.CreateEntityCacheAsync(_timelineService, _database.EntityReportDatabase, timeline, reportChanges, null, cancellationToken).ConfigureAwait(false);
                    var activities = await CreateActivityCacheAsync(timeline, reportChanges, entityCache, cancellationToken).ConfigureAwait(false);

                    // Source ids are filled in only for timelines that use the Activities update
                    // protocol; the lambdas read and write SourceId on the cached activity
                    // objects.
                    if (timeline.UpdateProtocol == TimelineUpdateProtocol.Activities)
                    {
                        await ReportGeneratorHelper.FillEntitySourceIdsAsync(
                            _timelineService,
                            timeline.TimelineKey,
                            EntityTypes.Activity,
                            activities,
                            a => a.SourceId,
                            (a, sid) => a.SourceId = sid,
                            cancellationToken).ConfigureAwait(false);
                    }

                    // The calculated-field updates are needed twice: by the shared report update
                    // and to add old group list keys in CreateUpdate.
                    var groupListCalculatedFieldsUpdates = await ReportGeneratorHelper.CreateGroupListCalculatedFieldsUpdatesAsync(_database.EntityReportDatabase, timeline, reportChanges, entityCache, cancellationToken).ConfigureAwait(false);

                    // Every group or group list id referenced by an activity change must be in the
                    // entity cache, because the delta code indexes the caches directly and a
                    // missing id throws.
                    var timeDeltas = CalculateGroupTimeDeltas(
                        entityCache,
                        reportChanges.CreateByEntityTypeAndId.GetValueOrDefault(EntityTypes.Activity)?.Values,
                        reportChanges.UpdateByEntityTypeAndId.GetValueOrDefault(EntityTypes.Activity)?.Values,
                        reportChanges.DeleteByEntityTypeAndId.GetValueOrDefault(EntityTypes.Activity)?.Values);
                    var activityTimeTableDeltas = CalculateActivityTimeTableDeltas(
                        reportChanges.CreateByEntityTypeAndId.GetValueOrDefault(EntityTypes.Activity)?.Values,
                        reportChanges.UpdateByEntityTypeAndId.GetValueOrDefault(EntityTypes.Activity)?.Values,
                        reportChanges.DeleteByEntityTypeAndId.GetValueOrDefault(EntityTypes.Activity)?.Values,
                        report.MinTime);

                    // The stored report timeline is read again here, after the caches are built,
                    // and passed into the update.
                    var reportTimeline = await _database.EntityReportDatabase.GetTimelineAsync(report, cancellationToken).ConfigureAwait(false);
                    // The new subscription position is the id of the last change; with an empty
                    // change array it stays at the report's current SubscriptionPosition.
                    var update = CreateUpdate(report, reportTimeline, timeline, reportChanges, entityCache, activities, timeDeltas, activityTimeTableDeltas, groupListCalculatedFieldsUpdates, changes.LastOrDefault()?.ChangeId ?? report.SubscriptionPosition);
                    return await _database.UpdateAsync(update, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Builds one ActivityReportActivity per created, updated and deleted activity change, each
        /// from its NewState, keyed by activity id. ToDictionary throws if an id appears twice
        /// across the three sets.
        /// </summary>
        private async Task<Dictionary<int, ActivityReportActivity>> CreateActivityCacheAsync(Timeline timeline, ReportChanges reportChanges, EntityCache entityCache, CancellationToken cancellationToken)
        {
            using (Profiler.Task("CreateActivityCache"))
            {
                // Checked once at the start only; the later database call gets the token as well.
                cancellationToken.ThrowIfCancellationRequested();
                var activities = (reportChanges.CreateByEntityTypeAndId.GetValueOrDefault(EntityTypes.Activity)?.Values ?? Enumerable.Empty<ReportChange>())
                    .Concat(reportChanges.UpdateByEntityTypeAndId.GetValueOrDefault(EntityTypes.Activity)?.Values ?? Enumerable.Empty<ReportChange>())
                    .Concat(reportChanges.DeleteByEntityTypeAndId.GetValueOrDefault(EntityTypes.Activity)?.Values ?? Enumerable.Empty<ReportChange>())
                    .Select(c => ActivityReportEntityTranslator.CreateActivity(c.LastChangeId, c.EntityId, c.NewState))
                    .ToArray();

                // For tag timelines, an activity's name and billable flag come from its group
                // list, so every referenced group list has to be available.
                if (timeline.Schema.Type.Name == ChangeLogSchemas.Tag.Type.Name)
                {
                    // A null GroupListId is looked up as id 0.
                    var unknownGroupListIds = activities
                        .Select(a => a.GroupListId.GetValueOrDefault())
                        .Where(id => !entityCache.GroupListCache.ContainsKey(id))
                        .ToArray();

                    if (unknownGroupListIds.Any())
                    {
                        // Only the ids not already cached are fetched, for this timeline's publish
                        // key.
                        var groupLists = await _database.EntityReportDatabase.GetGroupListsAsync(timeline.PublishKey, unknownGroupListIds, cancellationToken).ConfigureAwait(false);

                        var unknownGroupListIdsNotExisting = unknownGroupListIds.Except(groupLists.Select(gl => gl.GroupListId)).ToArray();

                        // Any id still unresolved after the fetch aborts the whole update instead
                        // of writing activities without a group list.
                        if (unknownGroupListIdsNotExisting.Any())
                        {
                            throw new InvalidOperationException("Unknown group lists: " + string.Join(", ", unknownGroupListIdsNotExisting));
                        }

                        // Added to the shared cache, so the delta calculation and CreateUpdate can
                        // also index these group lists.
                        groupLists.Each(gl => entityCache.GroupListCache.Add(gl.GroupListId, gl));
                    }

                    activities.Each(a =>
                    {
                        var groupList = entityCache.GroupListCache[a.GroupListId.GetValueOrDefault()];
                        a.Name = groupList.Name;
                        a.IsBillable = groupList.IsBillable;
                    });
                }
                return activities.ToDictionary(a => a.ActivityId);
            }
        }

        public Task DeleteReportAsync(string timelinePublishKey, RandomSequence timestamp, CancellationToken cancellationToken)
        {
            return _database.EntityReportDatabase.DeleteReportAsync(timelinePublishKey, timestamp, cancellationToken);
        }

        public Task CollectGarbageAsync(CancellationToken cancellationToken)
        {
            // Garbage collection is limited to the same group types that carry group time.
            return _database.CollectGarbageAsync(ValidGroupTimeReportGroupTypes, cancellationToken);
        }

        public void ClearCache()
        {
            // Only the environment and user updaters have their caches cleared here.
            _environmentReportUpdater.ClearCache();
            _userReportUpdater.ClearCache();
        }

        /// <summary>
        /// Assembles the full write for one batch: the shared report update, the activity rows to
        /// create, update or delete, the old keys of changed groups and group lists, and the time
        /// deltas.
        /// </summary>
        private ActivityReportUpdate CreateUpdate(Report report, ReportTimeline reportTimeline, Timeline timeline, ReportChanges reportChanges, EntityCache entityCache, Dictionary<int, ActivityReportActivity> activities, TimeDeltas timeDeltas, ActivityTimeTableDeltas activityTimeTableDeltas, ReportGroupListCalculatedFieldsUpdate[] groupListCalculatedFieldsUpdates, RandomSequence lastChangeId)
        {
            using (Profiler.Task("CreateUpdate"))
            {
                var update = new ActivityReportUpdate();
                update.ReportUpdate = ReportGeneratorHelper.CreateUpdate(report, reportTimeline, timeline, reportChanges, entityCache, groupListCalculatedFieldsUpdates, lastChangeId);
                // Created and updated rows come from the activity cache by entity id; with no
                // changes of a kind, an empty array is used instead of null.
                update.CreateActivities = reportChanges.CreateByEntityTypeAndId.GetValueOrDefault(EntityTypes.Activity)?.Values.Select(v => activities[v.EntityId]).ToArray() ?? new ActivityReportActivity[] { };
                update.UpdateActivities = reportChanges.UpdateByEntityTypeAndId.GetValueOrDefault(EntityTypes.Activity)?.Values.Select(v => activities[v.EntityId]).ToArray() ?? new ActivityReportActivity[] { };
                update.DeleteActivityIds = reportChanges.DeleteByEntityTypeAndId.GetValueOrDefault(EntityTypes.Activity)?.Values.Select(v => v.EntityId).ToArray() ?? new int[0];
                update.UpdateActivityNamesWithGroupListNames = timeline.Schema.Type.Name == ChangeLogSchemas.Tag.Type.Name;
                // For each updated group, the old key is rebuilt from OldState. Folders are looked
                // up in the pre-update cache first and then in the current one, so the report
                // group type matches the state before the change.
                update.OldGroupKeys = reportChanges.UpdateByEntityTypeAndId.GetValueOrDefault(EntityTypes.Group)?.Values.ToDictionary(v => v.EntityId, v => new ActivityReportCommonKey((byte)ReportGeneratorHelper.GetReportGroupType(timeline, v.OldState, id => entityCache.FolderCacheBeforeUpdate.GetValueOrDefault(id) ?? entityCache.FolderCache[id]), ReportHelper.CreateKeyHash(v.OldState.GetValueOrDefault<string>("key")))) ?? new Dictionary<int, ActivityReportCommonKey>();
                // Old group list keys come from two sources: updated group lists, keyed from their
                // old groupIds resolved through pre-update groups, and calculated-field updates
                // with their old key. ToDictionary throws if one group list id comes from both.
                update.OldGroupListKeys = (reportChanges.UpdateByEntityTypeAndId.GetValueOrDefault(EntityTypes.GroupList)?.Values.Select(v => Tuple.Create(v.EntityId, (byte)ReportGeneratorHelper.GetReportGroupType(timeline, v.OldState, id => entityCache.FolderCacheBeforeUpdate.GetValueOrDefault(id) ?? entityCache.FolderCache[id]), ReportHelper.CreateKeyHash(ReportGeneratorHelper.CreateKey(id => entityCache.GroupCacheBeforeUpdate.GetValueOrDefault(id) ?? entityCache.GroupCache[id], v.OldState.GetArrayOrDefault<int>("groupIds"))))) ?? new Tuple<int, byte, string>[0])
                    .Concat(groupListCalculatedFieldsUpdates.Select(u => Tuple.Create(u.GroupListId, entityCache.GroupListCache[u.GroupListId].ReportGroupType, ReportHelper.CreateKeyHash(u.OldKey)))).ToDictionary(kv => kv.Item1, kv => new ActivityReportCommonKey(kv.Item2, kv.Item3));
                update.CommonReportGroupTypes = ValidGroupTimeReportGroupTypes.Cast<byte>().ToArray();
                // Group times are written only for Application and Document timelines, and group
                // list times only for Tag timelines; the deltas are computed either way.
                update.UpdateGroupTimes = timeline.Schema.Type.Name.IsAnyOf(ChangeLogSchemas.Application.Type.Name, ChangeLogSchemas.Document.Type.Name);
                update.UpdateGroupListTimes = timeline.Schema.Type.Name == ChangeLogSchemas.Tag.Type.Name;
                update.GroupTimeDeltas = timeDeltas.GroupTimeDeltas;
                update.GroupListTimeDeltas = timeDeltas.GroupListTimeDeltas;
                update.ActivityTimeTableDeltas = activityTimeTableDeltas;
                return update;
            }
        }

        /// <summary>
        /// The only group types whose time is aggregated per hour; this array is also passed to the
        /// database as CommonReportGroupTypes and for garbage collection.
        /// </summary>
        private static readonly ReportGroupType[] ValidGroupTimeReportGroupTypes = new[] { ReportGroupType.Application, ReportGroupType.Document, ReportGroupType.WebSite, ReportGroupType.Tag };

        /// <summary>
        /// Nets, per entity and hour, the seconds added and removed by a batch: created activities
        /// add their time and deleted ones subtract it. For an update the old interval and group
        /// are subtracted and the new ones added. For example, growing an activity in group 5
        /// within one hour from 600 to 900 seconds gives −600 + 900 = +300 for that hour. Moving it
        /// to group 7 unchanged gives −600 for group 5 and +600 for group 7.
        /// </summary>
        private TimeDeltas CalculateGroupTimeDeltas(EntityCache entityCache, IEnumerable<ReportChange> createdActivities, IEnumerable<ReportChange> updatedActivities, IEnumerable<ReportChange> deletedActivities)
        {
            using (Profiler.Task("CalculateGroupTimeDeltas"))
            {
                // Both maps are keyed by (entity id, hour), so several activities hitting the same
                // hour add up into one entry.
                var groupDeltas = new Dictionary<GroupTimeChangeKey, int>();
                var groupListDeltas = new Dictionary<GroupTimeChangeKey, int>();
                foreach (var createdActivity in createdActivities ?? Enumerable.Empty<ReportChange>())
                {
                    var timeInterval = createdActivity.NewState.GetActivityTimeInterval();
                    foreach (var hour in timeInterval.StartLocal.StartHour().Through(timeInterval.EndLocal.EndHour()))
                    {
                        // Each hour gets the seconds the helper reports for the interval in that
                        // hour; Convert.ToInt32 rounds a fractional count to the nearest integer,
                        // with halves going to the even value.
                        var totalSeconds = Convert.ToInt32(hour.GetDuration(timeInterval.StartLocal, timeInterval.EndLocal).TotalSeconds);

                        var groupId = createdActivity.NewState.GetValueOrDefault<int?>("groupId");
                        // Activities without a group, or whose group type is not tracked, add
                        // nothing; a group id missing from the cache throws.
                        if (groupId.HasValue && IsGroupTypeValidForGroupTime(entityCache.GroupCache[groupId.Value].ReportGroupType))
                        {
                            var key = new GroupTimeChangeKey(groupId.Value, hour);
                            groupDeltas[key] = groupDeltas.GetValueOrDefault(key) + totalSeconds;
                        }
                        var groupListId = createdActivity.NewState.GetValueOrDefault<int?>("groupListId");
                        if (groupListId.HasValue && IsGroupTypeValidForGroupTime(entityCache.GroupListCache[groupListId.Value].ReportGroupType))
                        {
                            var key = new GroupTimeChangeKey(groupListId.Value, hour);
                            groupListDeltas[key] = groupListDeltas.GetValueOrDefault(key) + totalSeconds;
                        }
                    }
                }
                foreach (var deletedActivity in deletedActivities ?? Enumerable.Empty<ReportChange>())
                {
                    // Deleted activities are measured from their OldState, the last state they
                    // had.
                    var timeInterval = deletedActivity.OldState.GetActivityTimeInterval();
                    foreach (var hour in timeInterval.StartLocal.StartHour().Through(timeInterval.EndLocal.EndHour()))
                    {
                        var totalSeconds = Convert.ToInt32(hour.GetDuration(timeInterval.StartLocal, timeInterval.EndLocal).TotalSeconds);

                        var groupId = deletedActivity.OldState.GetValueOrDefault<int?>("groupId");
                        if (groupId.HasValue && IsGroupTypeValidForGroupTime(entityCache.GroupCache[groupId.Value].ReportGroupType))
                        {
                            var key = new GroupTimeChangeKey(groupId.Value, hour);
                            groupDeltas[key] = groupDeltas.GetValueOrDefault(key) - totalSeconds;
                        }
                        var groupListId = deletedActivity.OldState.GetValueOrDefault<int?>("groupListId");
                        if (groupListId.HasValue && IsGroupTypeValidForGroupTime(entityCache.GroupListCache[groupListId.Value].ReportGroupType))
                        {
                            var key = new GroupTimeChangeKey(groupListId.Value, hour);
                            groupListDeltas[key] = groupListDeltas.GetValueOrDefault(key) - totalSeconds;
                        }
                    }
                }
                foreach (var updatedActivity in updatedActivities ?? Enumerable.Empty<ReportChange>())
                {
                    var oldGroupId = updatedActivity.OldState.GetValueOrDefault<int?>("groupId");
                    var oldGroupListId = updatedActivity.OldState.GetValueOrDefault<int?>("groupListId");
                    var oldTimeInterval = updatedActivity.OldState.GetActivityTimeInterval();

                    var newGroupId = updatedActivity.NewState.GetValueOrDefault<int?>("groupId");
                    var newGroupListId = updatedActivity.NewState.GetValueOrDefault<int?>("groupListId");
                    var newTimeInterval = updatedActivity.NewState.GetActivityTimeInterval();

                    // Both old and new sides are handled, so changing only the interval, only the
                    // group, or both, nets out correctly per hour.
                    if (oldGroupId.HasValue || oldGroupListId.HasValue)
                    {
                        foreach (var hour in oldTimeInterval.StartLocal.StartHour().Through(oldTimeInterval.EndLocal.EndHour()))
                        {
                            var totalSeconds = Convert.ToInt32(hour.GetDuration(oldTimeInterval.StartLocal, oldTimeInterval.EndLocal).TotalSeconds);

                            if (oldGroupId.HasValue && IsGroupTypeValidForGroupTime(entityCache.GroupCache[oldGroupId.Value].ReportGroupType))
                            {
                                var key = new GroupTimeChangeKey(oldGroupId.Value, hour);
                                groupDeltas[key] = groupDeltas.GetValueOrDefault(key) - totalSeconds;
                            }
                            if (oldGroupListId.HasValue && IsGroupTypeValidForGroupTime(entityCache.GroupListCache[oldGroupListId.Value].ReportGroupType))
                            {
                                var key = new GroupTimeChangeKey(oldGroupListId.Value, hour);
                                groupListDeltas[key] = groupListDeltas.GetValueOrDefault(key) - totalSeconds;
                            }
                        }
                    }
                    if (newGroupId.HasValue || newGroupListId.HasValue)
                    {
                        foreach (var hour in newTimeInterval.StartLocal.StartHour().Through(newTimeInterval.EndLocal.EndHour()))
                        {
                            var totalSeconds = Convert.ToInt32(hour.GetDuration(newTimeInterval.StartLocal, newTimeInterval.EndLocal).TotalSeconds);

                            if (newGroupId.HasValue && IsGroupTypeValidForGroupTime(entityCache.GroupCache[newGroupId.Value].ReportGroupType))
                            {
                                var key = new GroupTimeChangeKey(newGroupId.Value, hour);
                                groupDeltas[key] = groupDeltas.GetValueOrDefault(key) + totalSeconds;
                            }
                            if (newGroupListId.HasValue && IsGroupTypeValidForGroupTime(entityCache.GroupListCache[newGroupListId.Value].ReportGroupType))
                            {
                                var key = new GroupTimeChangeKey(newGroupListId.Value, hour);
                                groupListDeltas[key] = groupListDeltas.GetValueOrDefault(key) + totalSeconds;
                            }
                        }
                    }
                }

                // Entries that net to zero are dropped, for example an update that leaves interval
                // and group unchanged. Each common key is built from the entity's current cache
                // entry.
                return new TimeDeltas(groupDeltas.Select(d => new ActivityReportTimeDelta() { EntityId = d.Key.EntityId, CommonKey = new ActivityReportCommonKey(entityCache.GroupCache[d.Key.EntityId]), Hour = d.Key.Hour, DeltaSeconds = d.Value }).Where(d => d.DeltaSeconds != 0).ToArray(), groupListDeltas.Select(d => new ActivityReportTimeDelta() { EntityId = d.Key.EntityId, CommonKey = new ActivityReportCommonKey(entityCache.GroupListCache[d.Key.EntityId]), Hour = d.Key.Hour, DeltaSeconds = d.Value }).Where(d => d.DeltaSeconds != 0).ToArray());
            }
        }

        /// <summary>
        /// Lists, per activity, the hours it newly occupies and the hours it no longer occupies;
        /// hours it stays in are not touched.
        /// </summary>
        private ActivityTimeTableDeltas CalculateActivityTimeTableDeltas(IEnumerable<ReportChange> createdActivities, IEnumerable<ReportChange> updatedActivities, IEnumerable<ReportChange> deletedActivities, DateTime? minTime)
        {
            using (Profiler.Task("CalculateActivityTimeTableDeltas"))
            {
                var createdEntries = new List<ActivityTimeTableEntry>();
                var deletedEntries = new List<ActivityTimeTableEntry>();

                foreach (var createdActivity in createdActivities ?? Enumerable.Empty<ReportChange>())
                {
                    var timeInterval = createdActivity.NewState.GetActivityTimeInterval();
                    // A created activity gets one entry for every hour from its start hour through
                    // its end hour.
                    createdEntries.AddRange(timeInterval.StartLocal.StartHour().Through(timeInterval.EndLocal.EndHour()).Select(hour => ToActivityTimeTableEntry(hour, createdActivity.EntityId)));
                }

                foreach (var deletedActivity in deletedActivities ?? Enumerable.Empty<ReportChange>())
                {
                    var timeInterval = deletedActivity.OldState.GetActivityTimeInterval();
                    // A deleted activity gives up every hour its old interval covered.
                    deletedEntries.AddRange(timeInterval.StartLocal.StartHour().Through(timeInterval.EndLocal.EndHour()).Select(hour => ToActivityTimeTableEntry(hour, deletedActivity.EntityId)));
                }

                foreach (var updatedActivity in updatedActivities ?? Enumerable.Empty<ReportChange>())
                {
                    var oldTimeInterval = updatedActivity.OldState.GetActivityTimeInterval();
                    var newTimeInterval = updatedActivity.NewState.GetActivityTimeInterval();

                    var oldHours = oldTimeInterval.StartLocal.StartHour().Through(oldTimeInterval.EndLocal.EndHour()).ToArray();
                    var newHours = newTimeInterval.StartLocal.StartHour().Through(newTimeInterval.EndLocal.EndHour()).ToArray();

                    // Only the difference in hours is recorded: old hours {9, 10} and new hours
                    // {10, 11} give a created entry for 11 and a deleted entry for 9.
                    createdEntries.AddRange(newHours.Except(oldHours).Select(hour => ToActivityTimeTableEntry(hour, updatedActivity.EntityId)));
                    deletedEntries.AddRange(oldHours.Except(newHours).Select(hour => ToActivityTimeTableEntry(hour, updatedActivity.EntityId)));
                }

                return new ActivityTimeTableDeltas(createdEntries.ToArray(), deletedEntries.ToArray());
            }
        }

        private bool IsGroupTypeValidForGroupTime(byte groupType)
        {
            // The byte stored on cached groups is cast back to ReportGroupType before the
            // membership test.
            return ValidGroupTimeReportGroupTypes.Contains((ReportGroupType)groupType);
        }

        /// <summary>
        /// A table row holds the start of the hour and the activity id; it is internal static so
        /// other code in the assembly can build matching rows.
        /// </summary>
        internal static ActivityTimeTableEntry ToActivityTimeTableEntry(Hour hour, int activityId)
        {
            return new ActivityTimeTableEntry()
            {
                Hour = hour.StartDateTime,
                ActivityId = activityId,
            };
        }
    }
}
