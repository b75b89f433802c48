using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.DeviceInformation
{
    /// <summary>This machine: its environment id is the system's machine id (the machine name where there is none), its device name the <c>environment.deviceName</c> setting.</summary>
    public class DeviceInfoReader : IDeviceInfoReader
    {
        private const string MachineIdPath = "/etc/machine-id";
        private readonly GlobalAppSettings _appSettings;

        public DeviceInfoReader(GlobalAppSettings appSettings)
        {
            _appSettings = appSettings;
        }

        public async Task<DeviceInfo> GetDeviceInfoAsync(CancellationToken cancellationToken)
        {
            var environmentId = File.Exists(MachineIdPath)
                ? (await File.ReadAllTextAsync(MachineIdPath, cancellationToken).ConfigureAwait(false)).Trim()
                : Environment.MachineName;
            return new DeviceInfo(environmentId, _appSettings.GetSnapshot().Get<string>("environment.deviceName"));
        }
    }
}
