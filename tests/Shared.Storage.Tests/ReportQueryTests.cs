/*
 * Checks the report query services against one database that ReportsFixture fills once for the
 * whole class. The fixture saves a user, a team, two application change logs and a tag change log,
 * then runs the report updater so the queries have report rows to read. Each test asks a different
 * service: top groups, top group users, active time, the alerts cache or the diagnostics report.
 * Each expected number is summed by hand from the fixture's activities. Tests that add their own
 * data use other timeline keys (r-, b-), so the q- totals stay the same whatever order xUnit runs
 * the tests in.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.DeviceInformation;
using Oblatix.ManicTime.Shared.SystemInformation;
using Shared.Storage.Diagnostics;
using Shared.Storage.Host;
using Shared.Storage.Reporting;
using Shared.Storage.Reporting.ActivityReport;
using Shared.Storage.Reporting.CommonQueries;
using Shared.Storage.Reporting.ReportQueries;
using Shared.Storage.Reporting.ReportQueries.ActiveTime;
using Shared.Storage.Reporting.ReportQueries.TopGroups;
using Shared.Storage.Reporting.ReportQueries.TopGroupUsers;
using Shared.Storage.Teams;
using Shared.Storage.Users;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using Xunit;
using static Shared.Storage.Tests.ReportGenerationTests;

namespace Shared.Storage.Tests
{
    /// <summary>Report queries on the rows the report updater made from two users' application timelines and a tags timeline of one day.</summary>
    public class ReportQueryTests : IClassFixture<ReportQueryTests.ReportsFixture>
    {
        private static readonly CancellationToken None = CancellationToken.None;
        /// <summary>
        /// Every day of the week and every hour from 0 to 23, so these filters let all rows through
        /// unless a test narrows them.
        /// </summary>
        private static readonly DayOfWeek[] AllDays = Enum.GetValues<DayOfWeek>();
        private static readonly int[] AllHours = Enumerable.Range(0, 24).ToArray();
        /// <summary>
        /// User id 7 is the user the fixture's team member "7;Laptop" names, so Anna's Laptop time
        /// counts toward the Support team and Ben's doesn't.
        /// </summary>
        private static readonly CommonReportUser Anna = new CommonReportUser(7, "Anna");
        /// <summary>
        /// The first argument is the publish key that reports are read by; the device name shows up
        /// in by-source names such as "Anna (Laptop)".
        /// </summary>
        private static readonly CommonReportTimeline TagTimeline = new CommonReportTimeline("q-tags7-publish", "q-tags7", "Laptop", Anna);
        /// <summary>
        /// Anna's Laptop and Ben's Desk timelines; Application queries read both, so Writer's hours
        /// add up across the two users.
        /// </summary>
        private static readonly CommonReportTimeline[] ApplicationTimelines =
        {
            new CommonReportTimeline("q-apps7-publish", "q-apps7", "Laptop", Anna),
            new CommonReportTimeline("q-apps8-publish", "q-apps8", "Desk", new CommonReportUser(8, "Ben"))
        };
        private readonly StorageServices _storage;

        /// <summary>
        /// Read as minutes of the test day, the activities are: in q-apps7, Editor 9:00–10:00 and
        /// 14:00–14:30 and Writer 10:00–10:30; in q-apps8, Writer 9:00–11:00; in q-tags7, one
        /// activity from 9:00 to 10:00 on group list 3. Every expected hour in the tests is summed
        /// from these.
        /// </summary>
        public class ReportsFixture : DatabaseFixture
        {
            public StorageServices Storage { get; private set; }

            public override async Task InitializeAsync()
            {
                await base.InitializeAsync();
                Storage = CreateStorage();
                await Storage.UserDatabase.SaveAsync(ServerUser.CreateNew("Test", "anna", "anna", "Anna"), None);
                // Member "7;Laptop" ties the team to Anna's Laptop source; the Teams grouping case
                // relies on it.
                await Storage.TeamDatabase.SaveAsync(Team.CreateNew("Support").AddMembers(TeamMember.Parse("7;Laptop")), None);
                await SaveAsync(Storage, "q-apps7", ChangeLogSchemas.Application, null,
                    Create(1, EntityTypes.Group, new { key = "q-editor", name = "Editor" }),
                    Create(2, EntityTypes.Group, new { key = "q-writer", name = "Writer" }),
                    Create(3, EntityTypes.Activity, Activity("a", 1, null, 9 * 60, 10 * 60)),
                    Create(4, EntityTypes.Activity, Activity("b", 2, null, 10 * 60, 10 * 60 + 30)),
                    Create(5, EntityTypes.Activity, Activity("c", 1, null, 14 * 60, 14 * 60 + 30)));
                await SaveAsync(Storage, "q-apps8", ChangeLogSchemas.Application, null,
                    Create(1, EntityTypes.Group, new { key = "q-writer", name = "Writer" }),
                    Create(2, EntityTypes.Activity, Activity("d", 1, null, 9 * 60, 11 * 60)));
                // List 3 holds group 2 (Project) and list 4 holds group 1 (Private); the single
                // tag activity points at list 3, so only Project gets its hour.
                await SaveAsync(Storage, "q-tags7", ChangeLogSchemas.Tag, null,
                    Create(1, EntityTypes.Group, new { key = "q-private", name = "Private" }),
                    Create(2, EntityTypes.Group, new { key = "q-project", name = "Project" }),
                    Create(3, EntityTypes.GroupList, new { groupIds = new[] { 2 } }),
                    Create(4, EntityTypes.GroupList, new { groupIds = new[] { 1 } }),
                    Create(5, EntityTypes.Activity, Activity(null, null, 3, 9 * 60, 10 * 60)));
                // Runs after all three saves, so that the report rows the queries read include
                // every change.
                await UpdateReportsAsync(Storage);
            }
        }

        public ReportQueryTests(ReportsFixture fixture)
        {
            _storage = fixture.Storage;
        }

        /// <summary>
        /// Tag queries look only at the tag timeline and any other group type at both application
        /// timelines; shiftDayStart is passed on so a test can move the day boundary.
        /// </summary>
        private static CommonReportQuery Query(ReportGroupType groupType, int shiftDayStart = 0) => groupType == ReportGroupType.Tag
            ? new CommonReportQuery(new[] { TagTimeline }, null, shiftDayStart, groupType)
            : new CommonReportQuery(ApplicationTimelines, null, shiftDayStart, groupType);

        /// <summary>
        /// Always asks about Day alone with Application groups; a null maxResultCount returns every
        /// group, as the filter checks below show.
        /// </summary>
        private Task<TopGroupsReportsResult> GetTopGroupsAsync(int? maxResultCount, DayOfWeek[] days, int[] hours, int shiftDayStart = 0) =>
            _storage.TopGroupsReports.GetAsync(new GetTopGroupsQuery(new Date(Day), new Date(Day), days, hours, maxResultCount, Query(ReportGroupType.Application, shiftDayStart)), None);

        /// <summary>
        /// A null groupKey gives a null group filter, which the Teams case uses to total all
        /// groups; results become (name, hours) tuples so whole ordered arrays can be compared.
        /// </summary>
        private async Task<(string, double)[]> GetTopUsersAsync(GroupByUnit groupBy, ReportGroupType groupType, string groupKey) =>
            (await _storage.TopGroupUsersReports.GetAsync(new GetTopGroupUsersQuery(Query(groupType), groupKey == null ? null : new[] { groupKey }, groupBy, 10, new Date(Day), new Date(Day), AllDays, AllHours), None))
            .Select(u => (u.Name, u.TotalHours)).ToArray();

        [Fact]
        public async Task TopGroupsAreCountedWithTheirHoursAndFilters()
        {
            // With at most one result only Writer (0.5 h of b plus 2 h of d) comes back, yet
            // TotalHours still includes Editor's 1.5 h: 4 h in all, a share of 2.5 / 4 = 0.625.
            var top = await GetTopGroupsAsync(1, AllDays, AllHours);
            Assert.Equal(4, top.TotalHours);
            Assert.Equal(("q-writer", "Writer", 2.5, 0.625), top.GroupReportResults.Select(g => (g.Key, g.Name, g.TotalHours, g.HourPercentage)).Single());

            // Hour 14 keeps only c, Editor's 14:00–14:30.
            Assert.Equal(new[] { ("Editor", 0.5) }, (await GetTopGroupsAsync(null, AllDays, new[] { 14 })).GroupReportResults.Select(g => (g.Name, g.TotalHours)));
            // All rows fall on the test day, and a Tuesday-only filter is expected to exclude it.
            Assert.Empty((await GetTopGroupsAsync(null, new[] { DayOfWeek.Tuesday }, AllHours)).GroupReportResults);
            // A day start of 10 drops everything before 10:00: a is lost and d keeps only
            // 10:00–11:00, so Writer has 1 + 0.5 = 1.5 h and Editor only c's 0.5 h, in that order.
            Assert.Equal(new[] { ("Writer", 1.5), ("Editor", 0.5) }, (await GetTopGroupsAsync(null, AllDays, AllHours, 10)).GroupReportResults.Select(g => (g.Name, g.TotalHours)));
        }

        [Fact]
        public async Task AnHoursOfDayFilterHoldsOverAWholeYear()
        {
            Date january = new Date(new DateTime(2026, 1, 1)), december = new Date(new DateTime(2026, 12, 31));
            var nine = new[] { 9 };
            // Over a whole year with only hour 9, just the 9:00–10:00 slices count: a for Anna and
            // the first hour of d for Ben, 2 h.
            Assert.Equal(2, (await _storage.TopGroupsReports.GetAsync(new GetTopGroupsQuery(january, december, AllDays, nine, null, Query(ReportGroupType.Application)), None)).TotalHours);
            // At hour 9 Writer is only Ben's d; Anna's b starts at 10:00.
            var users = await _storage.TopGroupUsersReports.GetAsync(new GetTopGroupUsersQuery(Query(ReportGroupType.Application), new[] { "q-writer" }, GroupByUnit.Users, 10, january, december, AllDays, nine), None);
            Assert.Equal(new[] { ("Ben", 1.0) }, users.Select(u => (u.Name, u.TotalHours)));
            var times = await _storage.ActivityReportDatabase.GetQueryTimesAsync(ApplicationTimelines.Select(t => t.TimelinePublishKey).ToArray(), null, january, december, nine, AllDays, 0, null, None);
            // The raw query times agree: 2 h is 7200 seconds.
            Assert.Equal(7200, times.Sum(t => t.TotalSeconds));
        }

        [Fact]
        public async Task TopGroupUsersAreCountedByUserDeviceAndTeam()
        {
            // Writer by user: Ben's d is 2 h and Anna's b is 0.5 h, largest first.
            Assert.Equal(new[] { ("Ben", 2.0), ("Anna", 0.5) }, await GetTopUsersAsync(GroupByUnit.Users, ReportGroupType.Application, "q-writer"));
            // By source, each user's name carries the timeline's device.
            Assert.Equal(new[] { ("Ben (Desk)", 2.0), ("Anna (Laptop)", 0.5) }, await GetTopUsersAsync(GroupByUnit.Sources, ReportGroupType.Application, "q-writer"));
            // Only Anna's Laptop is a Support member, so the team gets all her application time, a
            // 1 + b 0.5 + c 0.5 = 2 h; Ben is in no team here and gives no row.
            Assert.Equal(new[] { ("Support", 2.0) }, await GetTopUsersAsync(GroupByUnit.Teams, ReportGroupType.Application, null));
            // Project reaches Anna only through group list 3, on the 9:00–10:00 tag activity.
            Assert.Equal(new[] { ("Anna", 1.0) }, await GetTopUsersAsync(GroupByUnit.Users, ReportGroupType.Tag, "q-project"));
        }

        [Fact]
        public async Task TopGroupsAreMergedAcrossReportBatches()
        {
            // 51 timelines for the same user and device; each b{i} matches the b{i}-publish key
            // that ReportStorageTests.Update writes.
            var timelines = Enumerable.Range(0, 51).Select(i => new CommonReportTimeline($"b{i}-publish", $"b{i}", "Laptop", Anna)).ToArray();
            foreach (var i in Enumerable.Range(0, 51))
            {
                // In each report the shared group gets 0.5 h at 9:00 and the report's own group 1
                // h at 10:00, so within one report the own group ranks first.
                var shared = ReportStorageTests.Group(1, "b-shared");
                var own = ReportStorageTests.Group(2, "b-own" + i);
                await _storage.ActivityReportDatabase.UpdateAsync(ReportStorageTests.Update($"b{i}", null, new[] { shared, own }, new ReportGroup[0], new ReportGroupList[0],
                    new ActivityReportActivity[0], new int[0], new[] { ReportStorageTests.Delta(shared, 9, 1800), ReportStorageTests.Delta(own, 10, 3600) }, new RandomSequence(1, 1)), None);
            }
            // With one result across all 51 reports the shared group must be summed to 51 × 0.5 =
            // 25.5 h, which beats every own group's 1 h; keeping each report's leader on its own
            // would pick an own group instead.
            var top = await _storage.TopGroupsReports.GetAsync(new GetTopGroupsQuery(new Date(Day), new Date(Day), AllDays, AllHours, 1,
                new CommonReportQuery(timelines, null, 0, ReportGroupType.Application)), None);
            Assert.Equal(("b-shared", 25.5), top.GroupReportResults.Select(g => (g.Key, g.TotalHours)).Single());
        }

        [Fact]
        public async Task ARenamedGroupIsAnsweredByItsNewName()
        {
            // Both timelines get the same group key r-browser, so their groups share one common
            // group and the query answers with a single row.
            var changes = new[] { Create(1, EntityTypes.Group, new { key = "r-browser", name = "Browser" }), Create(2, EntityTypes.Activity, Activity("web", 1, null, 9 * 60, 10 * 60)) };
            // The returned value is kept so the later rename can be saved on top of this change
            // log.
            var renamed = await SaveAsync(_storage, "r-apps7", ChangeLogSchemas.Application, null, changes);
            await SaveAsync(_storage, "r-apps8", ChangeLogSchemas.Application, null, changes);
            await UpdateReportsAsync(_storage);
            var timelines = new[] { new CommonReportTimeline("r-apps7-publish", "r-apps7", "Laptop", Anna), new CommonReportTimeline("r-apps8-publish", "r-apps8", "Desk", new CommonReportUser(8, "Ben")) };
            var query = new GetTopGroupsQuery(new Date(Day), new Date(Day), AllDays, AllHours, null, new CommonReportQuery(timelines, null, 0, ReportGroupType.Application));
            Assert.Equal("Browser", (await _storage.TopGroupsReports.GetAsync(query, None)).GroupReportResults.Single().Name);

            // An Update change to group 1 of r-apps7 alone, old values first and new values
            // second; r-apps8 still names the group Browser.
            await SaveAsync(_storage, "r-apps7", ChangeLogSchemas.Application, renamed, new Change(new RandomSequence(3, 3), ChangeType.Update, EntityTypes.Group, 1,
                Values(new { key = "r-browser", name = "Browser" }), Values(new { key = "r-browser", name = "Web Browser" }), false, Day));
            await UpdateReportsAsync(_storage);
            // The shared row is expected to carry the new name even though only one of its two
            // timelines renamed it.
            Assert.Equal("Web Browser", (await _storage.TopGroupsReports.GetAsync(query, None)).GroupReportResults.Single().Name);
            // Duplicate keys here, and duplicate common ids below, still give exactly one group.
            var browser = (await _storage.ActivityReportDatabase.GetCommonGroupsAsync(ReportGroupType.Application, new[] { "r-browser", "r-browser" }, None)).Single();
            Assert.Equal("Web Browser", browser.Name);
            Assert.Equal("Web Browser", (await _storage.ActivityReportDatabase.GetCommonGroupsAsync(new[] { browser.CommonId, browser.CommonId }, None)).Single().Name);
        }

        [Fact]
        public async Task ActiveTimeIsCountedPerUserAndDay()
        {
            // Start and end are the same date; the query covers both application timelines plus
            // the tag timeline and leaves the group type null.
            GetActiveTimeQuery Query(Date date) => new GetActiveTimeQuery(GroupByUnit.Users, new CommonReportQuery(ApplicationTimelines.Append(TagTimeline).ToArray(), null, 0, null),
                date, date, AllDays, AllHours, null, false);
            var groups = (await _storage.ActiveTimeReports.GetAsync(Query(new Date(Day)), None)).Groups;
            var anna = groups.Single(g => g.Name == "Anna").Days.Single();
            // Anna's span is 9:00–14:30, 5.5 h. The tag activity overlaps a, so active time is the
            // union 9:00–10:30 plus 14:00–14:30, 2 h. That leaves 3.5 h away in one gap,
            // 10:30–14:00.
            Assert.Equal((9.0, 14.5, 2.0, 3.5, 1), (anna.StartTime.TotalHours, anna.EndTime.TotalHours, anna.TotalActiveTime.TotalHours, anna.TotalAwayTime.TotalHours, anna.AwayCount));
            // Ben's only day ends when d ends, at 11:00.
            Assert.Equal(TimeSpan.FromHours(11), groups.Single(g => g.Name == "Ben").AverageEndTime);
            // The next day has no activity, so every group's list of days is empty.
            Assert.All((await _storage.ActiveTimeReports.GetAsync(Query(new Date(Day.AddDays(1))), None)).Groups, g => Assert.Empty(g.Days));
        }

        [Fact]
        public async Task AlertsCacheGivesReportGroupsAndListsByKeyAndId()
        {
            var cache = _storage.TimelineAlertsReportItemsCache;
            var timeline = await _storage.TimelineDatabase.GetTimelineAsync("q-tags7", false, None);
            // A key in another case still finds Project (id 2), and an unknown key still gets an
            // entry, with null, instead of being left out.
            var byKey = await cache.GetAndCacheGroupsAsync("q-tags7", timeline, new[] { "Q-PROJECT", "missing" }, None);
            Assert.Equal(2, byKey["q-project"].GroupId);
            Assert.Null(byKey["missing"]);
            // Lookup by group id: 1 is Private in q-tags7.
            Assert.Equal("Private", (await cache.GetAndCacheGroupsAsync(timeline, new[] { 1 }, None))[1].Name);
            // Group lists are found by the key of a group they contain: q-project is in list 3,
            // whose only group is Project.
            var list = (await cache.GetAndCacheGroupListsAsync("q-tags7", timeline, new[] { "q-project" }, None))["q-project"];
            Assert.Equal((3, "Project"), (list.groupList.GroupListId, list.groups.Single().Name));
        }

        [Fact]
        public async Task DiagnosticsReportDescribesTheServer()
        {
            // Gathers users, environments, timelines with their history and report rows from the
            // same storage, plus facts about the running process.
            var report = DiagnosticsReport.Create(HostEnvironmentType.Console, SystemInfo.Current, await _storage.DeviceInfoReader.GetDeviceInfoAsync(None), Process.GetCurrentProcess(), "/data",
                await _storage.UserDatabase.GetAsync(UserDatabaseQuery.AllNotMarkedAsDeleted, None), await _storage.TimelineEnvironmentDatabase.GetAllAsync(None),
                await _storage.TimelineDatabase.GetTimelinesAsync(true, None), await _storage.TimelineDatabase.GetTimelineHistoryAsync(None),
                await _storage.ActivityReportDatabase.EntityReportDatabase.GetReportsAsync(None));
            Assert.Equal("anna", report.Users.Single().Username);
            // After the fixture's five q-tags7 changes and the report update, the committed change
            // log position and the report's subscription position are the same.
            Assert.Equal("5,5", report.Timelines.Single(t => t.TimelineKey == "q-tags7").PublicChangeLog.CommitedTo);
            Assert.Equal("5,5", report.Reports.Single(r => r.TimelinePublishKey == "q-tags7-publish").SubscriptionPosition);
            Assert.Equal(Environment.ProcessId, report.System.ProcessId);
        }
    }
}
