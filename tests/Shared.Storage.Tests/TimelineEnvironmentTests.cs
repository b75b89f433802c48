/*
 * Tests the timeline environment database and how a started host records its own environment. The
 * first test takes one device through creation, an identical repeat, a display-name change and a
 * system-name change, counting the TimelineEnvironmentSaved events it observes. The second starts
 * the host with deviceName Desk and polls until a change to that setting reaches the stored
 * environment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.SystemInformation;
using Shared.Storage.Host;
using Shared.Storage.Timelines.Diagnostics;
using Xunit;

namespace Shared.Storage.Tests
{
    public class TimelineEnvironmentTests : IClassFixture<DatabaseFixture>
    {
        private static readonly CancellationToken None = CancellationToken.None;
        private readonly StorageServices _storage;

        public TimelineEnvironmentTests(DatabaseFixture fixture)
        {
            _storage = fixture.CreateStorage("{\"environment\":{\"deviceName\":\"Desk\"}}");
        }

        [Fact]
        public async Task EnvironmentsAreRecordedRenamedListedAndDeleted()
        {
            var environments = _storage.TimelineEnvironmentDatabase;
            var saved = new List<TimelineEnvironmentSaved>();
            using var subscription = environments.Observe().Subscribe(saved.Add);
            // Environment values are set through the indexer alongside EnvironmentId.
            var laptop = new SystemEnvironment { EnvironmentId = "laptop", ["deviceSystemName"] = "LAPTOP-1" };

            // With no display name set, the device system name is shown.
            var created = await environments.CreateOrUpdateSystemEnvironmentAsync(laptop, None);
            Assert.Equal("LAPTOP-1", created.DeviceDisplayName);
            // Identical values return the same instance. Going by the event count of five below,
            // they also publish nothing.
            Assert.Same(created, await environments.CreateOrUpdateSystemEnvironmentAsync(new SystemEnvironment { EnvironmentId = "laptop", ["deviceSystemName"] = "LAPTOP-1" }, None));
            var renamed = await environments.CreateOrUpdateDeviceDisplayNameAsync("laptop", "Anna's laptop", None);
            var updated = await environments.CreateOrUpdateSystemEnvironmentAsync(new SystemEnvironment { EnvironmentId = "laptop", ["deviceSystemName"] = "LAPTOP-2" }, None);
            // A display name set through CreateOrUpdateDeviceDisplayNameAsync survives a later
            // system name change. That update adds one to the timestamp sequence.
            Assert.Equal(("Anna's laptop", "LAPTOP-2"), (updated.GetDisplayName(), (await environments.GetAsync("laptop", None)).Environment["deviceSystemName"]));
            Assert.Equal(renamed.Timestamp.Sequence + 1, updated.Timestamp.Sequence);
            var phone = await environments.CreateOrUpdateDeviceDisplayNameAsync("phone", "Phone", None);
            Assert.Equal(2, (await environments.GetAllAsync(None)).Count(e => e.Environment.EnvironmentId is "laptop" or "phone"));

            await environments.DeleteAsync(phone, None);
            Assert.Null(await environments.GetAsync("phone", None));
            // The five events are: create, rename, system update, phone creation and phone
            // deletion. The deletion has a null after-save value.
            Assert.Equal(5, saved.Count);
            Assert.Equal("phone", saved.Last().EnvironmentId);
            Assert.Null(saved.Last().TimelineEnvironmentAfterSave);
            // An environment without an id gives null, while a whitespace id throws
            // ArgumentException.
            Assert.Null(await environments.CreateOrUpdateSystemEnvironmentAsync(new SystemEnvironment(), None));
            await Assert.ThrowsAsync<ArgumentException>(() => environments.CreateOrUpdateSystemEnvironmentAsync(new SystemEnvironment { EnvironmentId = " " }, None));
        }

        [Fact]
        public async Task HostRecordsItsEnvironmentAndFollowsItsDeviceName()
        {
            // StartAsync returns the environment it recorded, named from the deviceName setting,
            // and the cache contains it.
            var recorded = await _storage.StartAsync(None);
            Assert.Equal("Desk", recorded.GetDisplayName());
            Assert.Contains(_storage.TimelineEnvironmentCache.TimelineEnvironments, e => e.Environment.EnvironmentId == recorded.Environment.EnvironmentId);

            // The setting change reaches Environment.DeviceName in the background, polled up to
            // 100 times at 100 ms. DeviceDisplayName stays Desk, so the setting doesn't overwrite
            // the display name.
            _storage.AppSettings.Update("environment.deviceName", "Desk 2", false);
            TimelineEnvironment current = null;
            for (var i = 0; i < 100 && current?.Environment.DeviceName != "Desk 2"; i++)
            {
                await Task.Delay(100);
                current = await _storage.TimelineEnvironmentDatabase.GetAsync(recorded.Environment.EnvironmentId, None);
            }
            Assert.Equal(("Desk 2", "Desk"), (current.Environment.DeviceName, current.DeviceDisplayName));
            await _storage.StopAsync(None);
        }
    }
}
