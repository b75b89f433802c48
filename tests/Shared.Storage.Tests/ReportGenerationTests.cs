/*
 * Tests that the report updater turns saved timelines, teams, users, environments and categories
 * into report rows. Helpers build changes from anonymous objects, save a timeline with those
 * changes in its public change log, and run a timeline cache refresh followed by updater passes.
 * The tests then read activities, groups, folders, group lists and per-timeline total seconds for
 * one fixed day. Cases cover updates and deletes being followed, a running host picking up a new
 * timeline, and a timeline with no report beside one that gets a report. They also cover the
 * non-timeline reports and their deletion, the minimum-date setting, and a status raised for a
 * failing timeline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Shared.Storage.Host;
using Shared.Storage.Reporting;
using Shared.Storage.Reporting.ActivityReport;
using Shared.Storage.Reporting.CommonQueries;
using Shared.Storage.Categories;
using Shared.Storage.Teams;
using Shared.Storage.Timelines;
using Shared.Storage.Users;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using Xunit;

namespace Shared.Storage.Tests
{
    public class ReportGenerationTests : IClassFixture<DatabaseFixture>
    {
        private static readonly CancellationToken None = CancellationToken.None;
        /// <summary>
        /// Activities are placed by minute offsets from this day, and totals are queried for this
        /// day alone.
        /// </summary>
        internal static readonly DateTime Day = new DateTime(2026, 3, 2);
        private readonly DatabaseFixture _fixture;

        public ReportGenerationTests(DatabaseFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// The sequence number serves as both parts of the RandomSequence and as the entity id.
        /// Later changes therefore refer to earlier entities by their sequence, e.g. folderId = 1
        /// or groupIds 2 and 3.
        /// </summary>
        internal static Change Create(int sequence, string entityType, object values) => Change.CreateNew(new RandomSequence(sequence, sequence), entityType, sequence, Values(values));

        /// <summary>
        /// Each property of the anonymous object becomes an entry keyed by its name, so names like
        /// groupId and startTime are the entity field names.
        /// </summary>
        internal static EntityValues Values(object values) => new EntityValues(values.GetType().GetProperties().ToDictionary(p => p.Name, p => p.GetValue(values)));

        /// <summary>
        /// Start and end are minute offsets on the fixed day at UTC+1; a negative offset falls on
        /// the previous day.
        /// </summary>
        internal static object Activity(string name, int? groupId, int? groupListId, int fromMinute, int toMinute) => new
        {
            name, groupId, groupListId, isActive = true,
            startTime = new DateTimeOffset(Day.AddMinutes(fromMinute), TimeSpan.FromHours(1)), endTime = new DateTimeOffset(Day.AddMinutes(toMinute), TimeSpan.FromHours(1))
        };

        /// <summary>Saves the timeline (created when <paramref name="current"/> is null) with the changes added to its public change log.</summary>
        internal static Task<Timeline> SaveAsync(StorageServices storage, string key, ChangeLogSchema schema, Timeline current, params Change[] changes)
        {
            // A new timeline's committed range starts at its first change. A later save keeps the
            // existing start and extends the range to the last new change, so the range covers
            // everything committed so far.
            var from = current?.PublicChangeLog.CommitedRange.From ?? changes.First().ChangeId;
            // Report queries use the publish key, key + "-publish". Existing timestamps and the
            // existing private change log are passed on, or null and an empty private log on the
            // first save.
            var timeline = new Timeline(key, key + "-publish", key, 7, "laptop", schema, null, TimelineUpdateProtocol.Changes, current?.Timestamp,
                new ChangeLog(key + "-public", null, new RandomSequenceRange(from, changes.Last().ChangeId), current?.PublicChangeLog.Timestamp),
                current?.PrivateChangeLog ?? new ChangeLog(key + "-private", null, null, null), null, null, null, null);
            // Only the public change log receives changes.
            return storage.TimelineDatabase.SaveTimelineAsync(current, timeline, new Dictionary<string, Change[]> { [key + "-public"] = changes }, null, null, null, None);
        }

        internal static async Task UpdateReportsAsync(StorageServices storage)
        {
            // The cache is refreshed before the updater runs. Then four passes run, not one, and
            // every test below reads reports as complete after this call.
            await storage.TimelineCache.RefreshAsync(None);
            for (var i = 0; i < 4; i++)
            {
                await storage.ReportUpdater.PerformUpdateAsync(None);
            }
        }

        private static async Task<int> GetTotalSecondsAsync(StorageServices storage, string key, ReportGroupType groupType)
        {
            // The hour queries cover the fixed day only, with every weekday and all 24 hours
            // allowed, so no filter drops time.
            var hourQueryByTable = storage.CommonReportingQueries.GetHourQueryByTable(new Date(Day), new Date(Day), false, 0);
            var totals = await storage.ActivityReportDatabase.GetTotalSecondsByTimelinePublishKeysAsync(new[] { key + "-publish" }, null, groupType, hourQueryByTable,
                Enum.GetValues<DayOfWeek>(), Enumerable.Range(0, 24).ToArray(), 0, None);
            // A timeline with no total for its publish key counts as 0.
            return totals.GetValueOrDefault(key + "-publish");
        }

        [Fact]
        public async Task SavedTimelinesTurnIntoReportsThatFollowTheirChanges()
        {
            var storage = _fixture.CreateStorage();
            // Folder 1 holds groups 2 and 3, and group list 4 lists both. Activity 5 lasts 30
            // minutes and activity 6 lasts 90, so the application total is 1800 + 5400 = 7200
            // seconds.
            var applications = await SaveAsync(storage, "apps", ChangeLogSchemas.Application, null,
                Create(1, EntityTypes.Folder, new { key = "work", name = "Work" }),
                Create(2, EntityTypes.Group, new { key = "notepad", name = "Notepad", folderId = 1 }),
                Create(3, EntityTypes.Group, new { key = "word", name = "Word", folderId = 1 }),
                Create(4, EntityTypes.GroupList, new { groupIds = new[] { 2, 3 } }),
                Create(5, EntityTypes.Activity, Activity("a", 2, null, 9 * 60, 9 * 60 + 30)),
                Create(6, EntityTypes.Activity, Activity("b", 3, 4, 10 * 60, 11 * 60 + 30)));
            // The tag activity has only group list 2 and lasts one hour, giving 3600 seconds.
            var tags = await SaveAsync(storage, "tags", ChangeLogSchemas.Tag, null,
                Create(1, EntityTypes.Group, new { key = "project", name = "Project" }),
                Create(2, EntityTypes.GroupList, new { groupIds = new[] { 1 } }),
                Create(3, EntityTypes.Activity, Activity(null, null, 2, 9 * 60, 10 * 60)));
            await UpdateReportsAsync(storage);

            var entities = storage.ActivityReportDatabase.EntityReportDatabase;
            // A group list's name joins its groups' names with ", ".
            Assert.Equal("Notepad, Word", (await entities.GetGroupListsAsync("apps-publish", new[] { 4 }, None)).Single().Name);
            Assert.Equal("Work", (await entities.GetFoldersAsync("apps-publish", null, None)).Single().Name);
            Assert.Equal(new[] { "a", "b" }, (await storage.ActivityReportDatabase.GetActivitiesAsync(new[] { "apps-publish" }, null, null, None))["apps-publish"].Select(a => a.Name).OrderBy(n => n));
            Assert.Equal("Project", (await storage.ActivityReportDatabase.GetActivityAsync("tags-publish", 3, None)).Name);
            Assert.Equal(7200, await GetTotalSecondsAsync(storage, "apps", ReportGroupType.Application));
            Assert.Equal(3600, await GetTotalSecondsAsync(storage, "tags", ReportGroupType.Tag));

            // An update carries the old values as well as the new. Shortening b to 30 minutes and
            // deleting a leaves 1800 seconds.
            var oldB = Values(Activity("b", 3, 4, 10 * 60, 11 * 60 + 30));
            await SaveAsync(storage, "apps", ChangeLogSchemas.Application, applications,
                new Change(new RandomSequence(7, 7), ChangeType.Update, EntityTypes.Activity, 6, oldB, Values(Activity("b", 3, 4, 10 * 60, 10 * 60 + 30)), false, Day),
                new Change(new RandomSequence(8, 8), ChangeType.Delete, EntityTypes.Activity, 5, Values(Activity("a", 2, null, 9 * 60, 9 * 60 + 30)), EntityValues.Empty, false, Day));
            await UpdateReportsAsync(storage);
            Assert.Equal(1800, await GetTotalSecondsAsync(storage, "apps", ReportGroupType.Application));
            Assert.Null(await storage.ActivityReportDatabase.GetActivityAsync("apps-publish", 5, None));

            // Deleting the tags timeline removes its whole report and leaves the apps report in
            // place.
            await storage.TimelineDatabase.DeleteTimelineAsync("tags", tags.Timestamp, null, None);
            await UpdateReportsAsync(storage);
            Assert.Null(await entities.GetReportAsync("tags-publish", None));
            Assert.NotNull(await entities.GetReportAsync("apps-publish", None));
        }

        [Fact]
        public async Task RunningHostTurnsANewlySavedTimelineIntoReportRows()
        {
            // The host is started so its own background work must build the report. The loop polls
            // up to 100 times at 100 ms, about 10 seconds, before giving up.
            var storage = _fixture.CreateStorage();
            await storage.StartAsync(None);
            await SaveAsync(storage, "live", ChangeLogSchemas.Application, null,
                Create(1, EntityTypes.Group, new { key = "notepad", name = "Notepad" }),
                Create(2, EntityTypes.Activity, Activity("typing", 1, null, 60, 90)));
            ActivityReportActivity activity = null;
            for (var i = 0; i < 100 && activity == null; i++)
            {
                await Task.Delay(100);
                activity = await storage.ActivityReportDatabase.GetActivityAsync("live-publish", 2, None);
            }
            // Stopping before the assertion shuts the host down even when no activity arrived.
            await storage.StopAsync(None);
            Assert.Equal("typing", activity?.Name);
        }

        [Fact]
        public async Task ATimelineWithNoBaseTypeGetsNoReportAndStopsNoOther()
        {
            var storage = _fixture.CreateStorage();
            // A Group-schema timeline gets no report, yet the Application timeline saved beside it
            // still gets its activity.
            await SaveAsync(storage, "generic", ChangeLogSchemas.Group, null, Create(1, EntityTypes.Group, new { key = "notepad", name = "Notepad" }));
            await SaveAsync(storage, "beside", ChangeLogSchemas.Application, null,
                Create(1, EntityTypes.Group, new { key = "notepad", name = "Notepad" }),
                Create(2, EntityTypes.Activity, Activity("typing", 1, null, 60, 90)));
            await UpdateReportsAsync(storage);
            Assert.Equal("typing", (await storage.ActivityReportDatabase.GetActivityAsync("beside-publish", 2, None))?.Name);
            Assert.Null(await storage.ActivityReportDatabase.EntityReportDatabase.GetReportAsync("generic-publish", None));
        }

        [Fact]
        public async Task TeamUserEnvironmentAndCategoryReportsFollowTheirStores()
        {
            // The environment expected below as "Desk" comes from this setting and the one start
            // and stop. The team, user and category are saved after the stop and reach reports
            // only through UpdateReportsAsync.
            var storage = _fixture.CreateStorage("{\"environment\":{\"deviceName\":\"Desk\"}}");
            await storage.StartAsync(None);
            await storage.StopAsync(None);
            await storage.TeamDatabase.SaveAsync(Team.CreateNew("Support").AddMembers(TeamMember.Parse("7;Laptop")), None);
            await storage.UserDatabase.SaveAsync(ServerUser.CreateNew("Test", "bob", "bob", "Bob"), None);
            // A zero maximum age treats any cached data as stale, so the new user is loaded before
            // reports are built.
            await storage.UserCache.RefreshCacheIfStaleAsync(TimeSpan.Zero, None);
            var work = await storage.CategoryDatabase.SetCategoryAsync(new[] { CategoryGroup.CreateNew(new CategoryGroupKey("ManicTime/Applications", "h"), "notepad", "Notepad", ReportGroupType.Application) }, "Work", None);
            await UpdateReportsAsync(storage);

            var reports = storage.ActivityReportDatabase;
            Assert.Equal("Laptop", (await reports.TeamReportDatabase.GetTeamsAsync(None)).Single(t => t.Name == "Support").Members.Single().DeviceDisplayName);
            Assert.Contains(await reports.UserReportDatabase.GetUsersAsync(None), u => u.DisplayName == "Bob");
            Assert.Contains(await reports.EnvironmentReportDatabase.GetEnvironmentsAsync(None), e => e.DeviceDisplayName == "Desk");
            Assert.Equal("Work", (await reports.CategoryReportDatabase.GetCategoriesAsync(None)).Single().Name);
            // The category group row pairs the category id with the group's name.
            Assert.Equal((work.CategoryId, "Notepad"), (await reports.CategoryReportDatabase.GetCategoryGroupsAsync(None)).Select(g => (g.CategoryId, g.Name)).Single());

            await storage.CategoryDatabase.DeleteCategoryAsync(work.CategoryId, None);
            await UpdateReportsAsync(storage);
            Assert.Empty(await reports.CategoryReportDatabase.GetCategoryGroupsAsync(None));

            // After DeleteAllReportsAsync the team, user, environment and category reports are
            // empty, and the category report timestamp is null.
            await storage.ReportUpdater.DeleteAllReportsAsync(None);
            Assert.Empty(await reports.UserReportDatabase.GetUsersAsync(None));
            Assert.Empty(await reports.EnvironmentReportDatabase.GetEnvironmentsAsync(None));
            Assert.Null(await reports.CategoryReportDatabase.GetReportTimestampAsync(None));
            Assert.Empty(await reports.TeamReportDatabase.GetTeamsAsync(None));
        }

        [Fact]
        public async Task ActivitiesBeforeTheMinimumTimeAreLeftOutAndAFailingTimelineIsReported()
        {
            // The minimum date is the start of the fixed day, which limits the activities kept in
            // the report.
            var storage = _fixture.CreateStorage("{\"activityReport\":{\"minDate\":\"2026-03-02T00:00:00\"}}");
            var early = await SaveAsync(storage, "early", ChangeLogSchemas.Application, null,
                Create(1, EntityTypes.Group, new { key = "notepad", name = "Notepad" }),
                Create(2, EntityTypes.Activity, Activity("before", 1, null, -120, -60)),
                Create(3, EntityTypes.Activity, Activity("across", 1, null, -30, 30)));
            // This activity points at group 9, which was never created, and the timeline's report
            // is expected to fail.
            await SaveAsync(storage, "broken", ChangeLogSchemas.Application, null,
                Create(1, EntityTypes.Activity, Activity("no group", 9, null, 60, 90)));
            var statuses = new List<ReportUpdaterStatusChanged>();
            // Statuses may arrive on other threads, so the list is locked both when written and
            // when read.
            using var subscription = storage.ReportUpdater.Observe().Subscribe(s => { lock (statuses) statuses.Add(s); });

            await UpdateReportsAsync(storage);
            var activity = (await storage.ActivityReportDatabase.GetActivitiesAsync(new[] { "early-publish" }, null, null, None))["early-publish"].Single();
            // "before" ends before the minimum and is left out. "across" starts 30 minutes before
            // it and is stored as starting at it.
            Assert.Equal(("across", Day), (activity.Name, activity.StartTime.DateTime));
            Assert.Equal(Day, (await storage.ActivityReportDatabase.EntityReportDatabase.GetReportAsync("early-publish", None)).MinTime);

            // Group 4 is created in the same save that moves "across" to it, and the stored
            // activity follows.
            await SaveAsync(storage, "early", ChangeLogSchemas.Application, early, Create(4, EntityTypes.Group, new { key = "word", name = "Word" }),
                new Change(new RandomSequence(5, 5), ChangeType.Update, EntityTypes.Activity, 3, Values(Activity("across", 1, null, -30, 30)), Values(Activity("across", 4, null, -30, 30)), false, Day));
            await UpdateReportsAsync(storage);
            Assert.Equal(4, (await storage.ActivityReportDatabase.GetActivityAsync("early-publish", 3, None)).GroupId);
            // The short wait gives status notifications raised during the passes time to reach the
            // list before it is checked.
            await Task.Delay(200);
            lock (statuses)
            {
                Assert.Contains(statuses, s => s.TimelinePublishKey == "broken-publish" && s.Exception is TimelineReportException);
            }
        }
    }
}
