using System;
using Oblatix.ManicTime.Shared.DeviceInformation;
using Oblatix.ManicTime.Shared.SystemInformation;
using Oblatix.ManicTime.Shared.Helpers;

namespace Shared.Storage.Timelines.Diagnostics
{
    /// <summary>
    /// Immutable snapshot of a device's system environment. The With methods return new instances
    /// and go through the constructor, so its checks apply again.
    /// </summary>
    public class TimelineEnvironment
    {
        /// <summary>
        /// Gets the device display name.
        /// </summary>
        /// <value>
        /// The name of the device display.
        /// </value>
        public string DeviceDisplayName { get; }

        /// <summary>
        /// Gets the time of the last system environment update.
        /// </summary>
        /// <value>
        /// The updated UTC time.
        /// </value>
        public DateTime UpdatedUtcTime { get; }

        /// <summary>
        /// Gets the timestamp.
        /// </summary>
        /// <value>
        /// The timestamp.
        /// </value>
        public RandomSequence Timestamp { get; }

        /// <summary>
        /// Gets the timeline Environment.
        /// </summary>
        /// <value>
        /// The environment.
        /// </value>
        public SystemEnvironment Environment { get; }

        public TimelineEnvironment(
            SystemEnvironment environment,
            string deviceDisplayName,
            DateTime updatedUtcTime,
            RandomSequence timestamp)
        {
            if (environment == null)
            {
                throw new ArgumentNullException("environment");
            }

            // An environment without an id is rejected along with a null one, so every instance
            // has a non-null Environment and EnvironmentId.
            if (environment.EnvironmentId == null)
            {
                throw new ArgumentNullException("EnvironmentId");
            }

            Environment = environment;
            DeviceDisplayName = deviceDisplayName;
            UpdatedUtcTime = updatedUtcTime;
            Timestamp = timestamp;
        }

        public TimelineEnvironment WithEnvironment(SystemEnvironment environment)
        {
            return new TimelineEnvironment(environment, DeviceDisplayName, UpdatedUtcTime, Timestamp);
        }

        public TimelineEnvironment WithDeviceDisplayName(string deviceDisplayName)
        {
            return new TimelineEnvironment(Environment, deviceDisplayName, UpdatedUtcTime, Timestamp);
        }

        public string GetDisplayName()
        {
            // An explicit display name wins. Otherwise the environment's own device name is used.
            return DeviceDisplayName ?? Environment?.DeviceName;
        }
    }
}
