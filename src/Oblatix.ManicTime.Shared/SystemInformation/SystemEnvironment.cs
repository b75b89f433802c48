/*
 * Describes the current device as name-value pairs. CreateCurrent fills in the environment id,
 * machine name, application name and platform from the given info objects, and adds the device
 * name only when one is known. The typed properties read and write those same keys.
 */
using System;
using System.Collections.Generic;
using Oblatix.ManicTime.Shared.DeviceInformation;

namespace Oblatix.ManicTime.Shared.SystemInformation
{
    /// <summary>The values that describe one device, by name; stored as a JSON object.</summary>
    public class SystemEnvironment : Dictionary<string, string>
    {
        public string EnvironmentId
        {
            // A missing key gives null rather than throwing KeyNotFoundException.
            get => this.GetValueOrDefault("environmentId");
            set => this["environmentId"] = value;
        }

        public string DeviceName => this.GetValueOrDefault("deviceName");

        public static SystemEnvironment CreateCurrent(SystemInfo systemInfo, DeviceInfo deviceInfo)
        {
            var environment = new SystemEnvironment
            {
                EnvironmentId = deviceInfo.EnvironmentId,
                ["deviceSystemName"] = Environment.MachineName,
                ["applicationName"] = systemInfo.ApplicationName,
                ["platform"] = systemInfo.Platform.ToString()
            };
            // A null name leaves the key out instead of storing null, so DeviceName reads null in
            // either case.
            if (deviceInfo.DeviceName != null)
            {
                environment["deviceName"] = deviceInfo.DeviceName;
            }

            return environment;
        }
    }
}
