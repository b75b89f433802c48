/*
 * Writes and reads the SQL activity report database directly, with updates built by hand rather
 * than from change logs. The static helpers make groups, activities, hourly time deltas and whole
 * ActivityReportUpdate objects on the fixed Day; ReportQueryTests also uses them to fill many
 * reports quickly. Each update after a report's first must carry the report returned by the
 * previous write, whose timestamp is checked and refused with DBConcurrencyException when stale.
 * Every test uses its own timeline key (t1–t4), since the fixture's database is shared by the
 * whole class.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Shared.Storage.Host;
using Shared.Storage.Reporting;
using Shared.Storage.Reporting.ActivityReport;
using Shared.Storage.Reporting.ActivityReport.Sql;
using Shared.Storage.Reporting.CommonQueries;
using Shared.Storage.Reporting.Generator;
using Shared.Storage.Reporting.TeamReporting;
using Xunit;

namespace Shared.Storage.Tests
{
    public class ReportStorageTests : IClassFixture<DatabaseFixture>
    {
        private static readonly CancellationToken None = CancellationToken.None;
        /// <summary>
        /// All activities and hour deltas fall on this day, and GetTotalSecondsAsync asks about
        /// only this day.
        /// </summary>
        private static readonly DateTime Day = new DateTime(2026, 3, 2);
        private static readonly DayOfWeek[] AllDays = Enum.GetValues<DayOfWeek>();
        private static readonly int[] AllHours = Enumerable.Range(0, 24).ToArray();
        private readonly DatabaseFixture _fixture;
        private readonly StorageServices _storage;
        private readonly SqlActivityReportDatabase _reports;

        public ReportStorageTests(DatabaseFixture fixture)
        {
            _fixture = fixture;
            // A new StorageServices for each test instance over the shared database; the fixture
            // is kept for raw SQL checks.
            _storage = fixture.CreateStorage();
            _reports = _storage.ActivityReportDatabase;
        }

        /// <summary>
        /// Key, key hash and name all come from key; FolderId 1 is the Work folder that a report's
        /// first Update creates, and the change id repeats the group id.
        /// </summary>
        internal static ReportGroup Group(int id, string key, ReportGroupType type = ReportGroupType.Application) => new ReportGroup
        {
            GroupId = id, ReportGroupType = (byte)type, Key = key, KeyHash = ReportHelper.CreateKeyHash(key), Name = key, GroupType = "app", FolderId = 1, CurrentChangeId = new RandomSequence(id, id)
        };

        /// <summary>
        /// Times are minutes after the start of Day at a +1 hour offset, so StartTime.DateTime
        /// reads back the plain clock time: 120 minutes gives 02:00.
        /// </summary>
        internal static ActivityReportActivity Activity(int id, int groupId, int? groupListId, int fromMinute, int toMinute) => new ActivityReportActivity
        {
            ActivityId = id, Name = "activity " + id, GroupId = groupId, GroupListId = groupListId, IsActive = true,
            StartTime = new DateTimeOffset(Day.AddMinutes(fromMinute), TimeSpan.FromHours(1)), EndTime = new DateTimeOffset(Day.AddMinutes(toMinute), TimeSpan.FromHours(1)),
            CurrentChangeId = new RandomSequence(id, id)
        };

        /// <summary>
        /// Adds seconds to one group's time in one hour of Day; negative seconds take time away, as
        /// the rename step does with −2400 for notepad.
        /// </summary>
        internal static ActivityReportTimeDelta Delta(ReportGroup group, int hour, int seconds) => new ActivityReportTimeDelta
        {
            EntityId = group.GroupId, CommonKey = new ActivityReportCommonKey(group), Hour = new Hour(Day.AddHours(hour)), DeltaSeconds = seconds
        };

        /// <summary>An update of the report of timeline key/publish key with the given entities; the entity cache holds the groups and lists it names.</summary>
        internal static ActivityReportUpdate Update(string key, Report report, ReportGroup[] createGroups, ReportGroup[] updateGroups, ReportGroupList[] createGroupLists,
            ActivityReportActivity[] createActivities, int[] deleteActivityIds, ActivityReportTimeDelta[] deltas, RandomSequence position)
        {
            // Created and updated groups both go into the entity cache by id; the same id in both
            // arrays would make ToDictionary throw.
            var groups = createGroups.Concat(updateGroups).ToDictionary(g => g.GroupId);
            var timeline = new ReportTimeline { TimelineKey = key, PublishKey = key + "-publish", Name = "Applications", SchemaName = "ManicTime/Applications", SchemaVersion = new Version(1, 0),
                BaseSchemaName = "ManicTime/Generic/Group", BaseSchemaVersion = new Version(1, 0), OwnerId = 7, EnvironmentId = "laptop" };
            // A null report means a first write: the timeline and the Work folder are created and
            // no timestamp is sent. Otherwise the timeline is updated and the report's Timestamp
            // is sent for the concurrency check. Updated groups give their old keys from their
            // own, unchanged, key, and each created activity is entered under the hour it starts
            // in.
            return new ActivityReportUpdate
            {
                ReportUpdate = new ReportUpdate
                {
                    SubscriptionKey = key + "-subscription", TimelineKey = key, TimelinePublishKey = key + "-publish", Timestamp = report?.Timestamp, NewSubscriptionPosition = position,
                    EntityCache = new EntityCache(new Dictionary<int, ReportFolder>(), new Dictionary<int, ReportFolder>(), new Dictionary<int, ReportGroup>(), groups,
                        new Dictionary<int, ReportGroupList>(), createGroupLists.ToDictionary(gl => gl.GroupListId)),
                    CreateTimeline = report == null ? timeline : null, UpdateTimeline = report == null ? null : timeline,
                    CreateFolders = report == null ? new[] { new ReportFolder { FolderId = 1, Key = "work", Name = "Work", CurrentChangeId = new RandomSequence(1, 1) } } : new ReportFolder[0],
                    UpdateFolders = new ReportFolder[0], DeleteFolderIds = new int[0],
                    CreateGroups = createGroups, UpdateGroups = updateGroups, DeleteGroupIds = new int[0],
                    CreateGroupLists = createGroupLists, UpdateGroupLists = new ReportGroupList[0], DeleteGroupListIds = new int[0]
                },
                CreateActivities = createActivities, UpdateActivities = new ActivityReportActivity[0], DeleteActivityIds = deleteActivityIds,
                OldGroupKeys = updateGroups.ToDictionary(g => g.GroupId, g => new ActivityReportCommonKey(g)), OldGroupListKeys = new Dictionary<int, ActivityReportCommonKey>(),
                CommonReportGroupTypes = new[] { (byte)ReportGroupType.Application, (byte)ReportGroupType.Tag }, UpdateGroupTimes = true,
                GroupTimeDeltas = deltas, GroupListTimeDeltas = new ActivityReportTimeDelta[0],
                ActivityTimeTableDeltas = new ActivityTimeTableDeltas(
                    createActivities.Select(a => new ActivityTimeTableEntry { Hour = new Hour(a.StartTime.DateTime).StartDateTime, ActivityId = a.ActivityId }).ToArray(),
                    new ActivityTimeTableEntry[0])
            };
        }

        private Task<Dictionary<string, int>> GetTotalSecondsAsync(string publishKey)
        {
            // Builds the hour query for Day alone.
            var hourQueryByTable = _storage.CommonReportingQueries.GetHourQueryByTable(new Date(Day), new Date(Day), false, 0);
            // Sums one report's Application seconds for all days and hours; the result is keyed by
            // publish key.
            return _reports.GetTotalSecondsByTimelinePublishKeysAsync(new[] { publishKey }, null, ReportGroupType.Application, hourQueryByTable, AllDays, AllHours, 0, None);
        }

        [Fact]
        public async Task ActivityReportIsStoredUpdatedAndReadBack()
        {
            var notepad = Group(1, "notepad");
            var word = Group(2, "word");
            // The list's group ids are [2, 1], word before notepad, and the read-back checks that
            // this order is kept.
            var list = new ReportGroupList { GroupListId = 1, ReportGroupType = (byte)ReportGroupType.Application, Key = "notepad, word", KeyHash = ReportHelper.CreateKeyHash("notepad, word"),
                Name = "notepad, word", GroupIds = new[] { 2, 1 }, CurrentChangeId = new RandomSequence(3, 3) };
            // First write for t1: two groups, one list, activity 1 at 9:10–9:50 on notepad and
            // activity 2 at 10:00–11:30 on word through list 1, and 2400 + 3600 + 1800 = 7800
            // seconds of group time.
            var report = await _reports.UpdateAsync(Update("t1", null, new[] { notepad, word }, new ReportGroup[0], new[] { list },
                new[] { Activity(1, 1, null, 9 * 60 + 10, 9 * 60 + 50), Activity(2, 2, 1, 10 * 60, 11 * 60 + 30) }, new int[0],
                new[] { Delta(notepad, 9, 2400), Delta(word, 10, 3600), Delta(word, 11, 1800) }, new RandomSequence(5, 5)), None);

            var entities = _reports.EntityReportDatabase;
            // The stored subscription position is the one the update carried.
            Assert.Equal(new RandomSequence(5, 5), (await entities.GetReportAsync("t1-publish", None)).SubscriptionPosition);
            Assert.Equal("Applications", (await entities.GetTimelineAsync(report, None)).Name);
            Assert.Equal("Work", (await entities.GetFoldersAsync("t1-publish", null, None)).Single().Name);
            Assert.Equal(new[] { 2, 1 }, (await entities.GetGroupListsAsync("t1-publish", new[] { 1 }, None)).Single().GroupIds);
            Assert.Equal(new[] { 1 }, (await entities.GetGroupListsContainingGroupIdsAsync("t1-publish", new[] { 1 }, None)).Select(gl => gl.GroupListId));
            var groups = await entities.GetGroupsAsync("t1-publish", new[] { 1, 2 }, None);
            // Each group gets a common id when stored; activity 2 then reports word's common id as
            // its common group.
            Assert.All(groups, g => Assert.NotNull(g.CommonId));
            var activities = (await _reports.GetActivitiesAsync(new[] { "t1-publish" }, null, null, None))["t1-publish"];
            Assert.Equal(new[] { "activity 1", "activity 2" }, activities.Select(a => a.Name).OrderBy(n => n));
            Assert.Equal(groups.Single(g => g.GroupId == 2).CommonId, (await _reports.GetActivityAsync("t1-publish", 2, None)).CommonGroupId);
            Assert.Equal(7800, (await GetTotalSecondsAsync("t1-publish"))["t1-publish"]);

            // Second write, given the first report: renames word, deletes activity 1 and takes
            // notepad's 2400 seconds away, so the total drops to 3600 + 1800 = 5400.
            var renamed = Group(2, "word");
            renamed.Name = "Word";
            var updated = await _reports.UpdateAsync(Update("t1", report, new ReportGroup[0], new[] { renamed }, new ReportGroupList[0], new ActivityReportActivity[0], new[] { 1 },
                new[] { Delta(notepad, 9, -2400) }, new RandomSequence(6, 6)), None);
            Assert.Equal("Word", (await entities.GetGroupsAsync("t1-publish", new[] { 2 }, None)).Single().Name);
            Assert.Null(await _reports.GetActivityAsync("t1-publish", 1, None));
            Assert.Equal(5400, (await GetTotalSecondsAsync("t1-publish"))["t1-publish"]);

            // The first report's timestamp is stale once the second write has gone through, so
            // this write is refused.
            await Assert.ThrowsAsync<DBConcurrencyException>(() => _reports.UpdateAsync(Update("t1", report, new ReportGroup[0], new ReportGroup[0], new ReportGroupList[0],
                new ActivityReportActivity[0], new int[0], new ActivityReportTimeDelta[0], new RandomSequence(7, 7)), None));
            // Passing the current report but deleting activity 99, which was never stored, is
            // expected to throw the same exception.
            await Assert.ThrowsAsync<DBConcurrencyException>(() => _reports.UpdateAsync(Update("t1", updated, new ReportGroup[0], new ReportGroup[0], new ReportGroupList[0],
                new ActivityReportActivity[0], new[] { 99 }, new ActivityReportTimeDelta[0], new RandomSequence(7, 7)), None));
        }

        [Fact]
        public async Task ReportsShareCommonGroupsByKey()
        {
            // "Excel" and "EXCEL" in two reports are expected to share one common id, so keys
            // match without regard to case.
            await _reports.UpdateAsync(Update("t2", null, new[] { Group(1, "Excel") }, new ReportGroup[0], new ReportGroupList[0], new ActivityReportActivity[0], new int[0],
                new ActivityReportTimeDelta[0], new RandomSequence(1, 1)), None);
            await _reports.UpdateAsync(Update("t3", null, new[] { Group(4, "EXCEL"), Group(5, "Excel", ReportGroupType.Tag) }, new ReportGroup[0], new ReportGroupList[0],
                new ActivityReportActivity[0], new int[0], new ActivityReportTimeDelta[0], new RandomSequence(1, 1)), None);
            var first = (await _reports.EntityReportDatabase.GetGroupsAsync("t2-publish", new[] { 1 }, None)).Single();
            var second = await _reports.EntityReportDatabase.GetGroupsAsync("t3-publish", new[] { 4, 5 }, None);
            Assert.Equal(first.CommonId, second.Single(g => g.GroupId == 4).CommonId);
            // The same key as a Tag group gets another common id; common groups are kept apart by
            // group type.
            Assert.NotEqual(first.CommonId, second.Single(g => g.GroupId == 5).CommonId);
        }

        [Fact]
        public async Task OldActivitiesAreTrimmedAndDeletedReportsCollected()
        {
            var group = Group(1, "notepad");
            var report = await _reports.UpdateAsync(Update("t4", null, new[] { group }, new ReportGroup[0], new ReportGroupList[0],
                new[] { Activity(1, 1, null, 60, 90), Activity(2, 1, null, 120, 240) }, new int[0], new[] { Delta(group, 1, 1800), Delta(group, 2, 3600), Delta(group, 3, 3600) },
                new RandomSequence(1, 1)), None);

            // Trimming at 03:00 is expected to remove activity 1 (01:00–01:30), cut activity 2
            // (02:00–04:00) to start at 03:00 and drop the hour-1 and hour-2 deltas, leaving 3600
            // seconds from hour 3.
            var minTime = Day.AddHours(3);
            report = await _reports.DeleteBeforeMinTimeAsync(report, minTime, None);
            Assert.Equal(minTime, report.MinTime);
            var activity = (await _reports.GetActivitiesAsync(new[] { "t4-publish" }, null, null, None))["t4-publish"].Single();
            Assert.Equal((2, minTime), (activity.ActivityId, activity.StartTime.DateTime));
            Assert.Equal(3600, (await GetTotalSecondsAsync("t4-publish"))["t4-publish"]);

            var deleted = new List<ReportDeleted>();
            // Collects ReportDeleted events; the subscription is disposed when the test ends.
            using var subscription = _storage.ReportDeleted.Subscribe(deleted.Add);
            // Deleting the report also takes its current timestamp.
            await _reports.EntityReportDatabase.DeleteReportAsync("t4-publish", report.Timestamp, None);
            Assert.Null(await _reports.EntityReportDatabase.GetReportAsync("t4-publish", None));
            Assert.Single(deleted);
            // Garbage collection afterwards must remove the report row and any hour rows whose
            // report is gone; both counts are read as long, hence 0L.
            await _reports.CollectGarbageAsync(new[] { ReportGroupType.Application }, None);
            using var connection = await _fixture.Database.OpenConnectionAsync(None);
            Assert.Equal(0L, await connection.ExecuteScalarAsync("select count(*) from Report_Report where TimelinePublishKey = 't4-publish'", None));
            Assert.Equal(0L, await connection.ExecuteScalarAsync("select count(*) from Report_GroupTimeHour g where not exists (select 1 from Report_Report r where r.ReportId = g.ReportId)", None));
        }

        [Fact]
        public async Task TeamReportIsUpdatedAndDeleted()
        {
            var teams = _reports.TeamReportDatabase;
            // Team 3 has user 7 as its only member, with an empty device name.
            var team = new ReportTeam { TeamId = 3, Name = "Support", Members = new[] { new ReportTeamMember { UserId = 7, DeviceDisplayName = "" } }, UpdatedUtcTime = Day, Timestamp = new RandomSequence(1, 1) };
            // No team report exists yet, so no timestamp is passed; the returned timestamp is what
            // the delete below must pass.
            var timestamp = await teams.UpdateReportAsync(new TeamReportUpdate(null, new[] { team }, new ReportTeam[0], new int[0]), None);
            Assert.Equal(7, (await teams.GetTeamsAsync(None)).Single().Members.Single().UserId);
            // A timestamp that doesn't match the stored one is refused, and team 3 is not deleted.
            await Assert.ThrowsAsync<DBConcurrencyException>(() => teams.UpdateReportAsync(new TeamReportUpdate(new RandomSequence(99, 99), new ReportTeam[0], new ReportTeam[0], new[] { 3 }), None));

            await teams.DeleteReportAsync(timestamp, None);
            Assert.Empty(await teams.GetTeamsAsync(None));
            // After the delete, neither teams nor a report timestamp remain.
            Assert.Null(await teams.GetReportTimestampAsync(None));
        }
    }
}
