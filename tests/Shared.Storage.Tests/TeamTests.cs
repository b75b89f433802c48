/*
 * Checks team storage through a TeamDatabase on the fixture's document database factory. An Rx
 * Subject collects every TeamSaved event so the test can count them. A second StorageServices
 * instance is started to show saved teams reach its TeamCache. The last test covers how TeamMember
 * text is parsed and how Team merges and matches members.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Teams;
using Xunit;

namespace Shared.Storage.Tests
{
    public class TeamTests : IClassFixture<DatabaseFixture>
    {
        private static readonly CancellationToken None = CancellationToken.None;
        private readonly DatabaseFixture _fixture;

        public TeamTests(DatabaseFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public async Task TeamsAreSavedReadAndDeleted()
        {
            var saved = new List<TeamSaved>();
            var teamSaved = new Subject<TeamSaved>();
            teamSaved.Subscribe(saved.Add);
            var teams = new TeamDatabase(_fixture.CreateStorage().DocumentDatabaseFactory, teamSaved);

            // Member text is a user id, optionally followed by a semicolon and a device name.
            var team = await teams.SaveAsync(Team.CreateNew("Sales").AddMembers(TeamMember.Parse("1"), TeamMember.Parse("2;Laptop")), None);
            var renamed = await teams.SaveAsync(team.UpdateName("Marketing").RemoveMember(1), None);
            Assert.Equal(new[] { "2;Laptop" }, (await teams.GetAsync(team.TeamId, None)).Members.Select(m => m.Format()));
            // saved[1] is the rename event, which carries the team both before and after the save.
            Assert.Equal("Sales", saved[1].TeamBeforeSave.Name);
            Assert.Equal("Marketing", saved[1].TeamAfterSave.Name);
            // Saving from the original snapshot after it was replaced throws
            // DBConcurrencyException.
            await Assert.ThrowsAsync<DBConcurrencyException>(() => teams.SaveAsync(team.UpdateName("Stale"), None));

            var next = _fixture.CreateStorage();
            await next.StartAsync(None);
            Assert.Equal(new[] { "Marketing" }, next.TeamCache.Teams.Select(t => t.Name));
            await next.StopAsync(None);

            // The second delete of the same team adds no event: three in total (create, rename,
            // delete), and the last has a null TeamAfterSave.
            await teams.DeleteAsync(renamed.TeamId, None);
            await teams.DeleteAsync(renamed.TeamId, None);
            Assert.Null(saved.Last().TeamAfterSave);
            Assert.Equal(3, saved.Count);
            Assert.Empty(await teams.GetAllAsync(None));
        }

        [Fact]
        public void MembersAreParsedAndMatchedByUserAndDevice()
        {
            // Parsing trims spaces and ignores device name case. An empty device part gives a null
            // DeviceName, and a non-numeric user id throws.
            Assert.Equal(new TeamMember(5, "Laptop"), TeamMember.Parse("5;laptop "));
            Assert.Null(TeamMember.Parse("5;").DeviceName);
            Assert.Throws<ArgumentException>(() => TeamMember.Parse("five;Laptop"));
            Assert.Throws<ArgumentNullException>(() => TeamMember.Parse(null));

            // Adding the same user and device in another case keeps only the first spelling.
            var team = Team.CreateNew("Team").AddMembers(TeamMember.Parse("1;Laptop"), TeamMember.Parse("1;LAPTOP"), TeamMember.Parse("2;Desktop"));
            Assert.Equal(new[] { "1;Laptop", "2;Desktop" }, team.Members.Select(m => m.Format()));
            Assert.True(team.Includes(1, "laptop"));
            Assert.False(team.Includes(1, "Desktop"));

            // A member with no device replaces that user's device entries and matches any device
            // name.
            team = team.AddMembers(TeamMember.Parse("1"));
            Assert.Equal(new[] { "1", "2;Desktop" }, team.Members.Select(m => m.Format()));
            Assert.True(team.Includes(new TeamMember(1, "Desktop")));
        }
    }
}
