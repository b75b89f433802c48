/*
 * Captures host, application, operating system, runtime, device and process facts for a
 * diagnostics report when Create is called. Enum values become their names. The process values are
 * read once from the given Process, so later changes in that process do not show in the report.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.DeviceInformation;
using Oblatix.ManicTime.Shared.SystemInformation;

namespace Shared.Storage.Diagnostics
{
    public class DiagnosticsReportSystem
    {
        private DiagnosticsReportSystem(HostEnvironmentType hostEnvironmentType, SystemInfo systemInfo, DeviceInfo deviceInfo, Process process, string dataLocation)
        {
            HostEnvironmentType = hostEnvironmentType.ToString();
            ApplicationName = systemInfo.ApplicationName;
            Platform = systemInfo.Platform.ToString();
            // The OS and framework text come from the running runtime, not from the SystemInfo
            // argument.
            OSDescription = RuntimeInformation.OSDescription;
            FrameworkDescription = RuntimeInformation.FrameworkDescription;
            EnvironmentId = deviceInfo.EnvironmentId;
            DeviceName = deviceInfo.DeviceName;
            ProcessId = process.Id;
            // Process.StartTime is in local time; it is converted so the report holds UTC like its
            // other times.
            ProcessStartUtcTime = process.StartTime.ToUniversalTime();
            // WorkingSet64 is the physical memory of the process in bytes at the moment it is
            // read.
            ProcessWorkingSet = process.WorkingSet64;
            DataLocation = dataLocation;
        }

        public static DiagnosticsReportSystem Create(HostEnvironmentType hostEnvironmentType, SystemInfo systemInfo, DeviceInfo deviceInfo, Process process, string dataLocation)
        {
            return new(hostEnvironmentType, systemInfo, deviceInfo, process, dataLocation);
        }

        public string HostEnvironmentType { get; }
        public string ApplicationName { get; }
        public string Platform { get; }
        public string OSDescription { get; }
        public string FrameworkDescription { get; }
        public string EnvironmentId { get; }
        public string DeviceName { get; }
        public int ProcessId { get; }
        public DateTime ProcessStartUtcTime { get; }
        public long ProcessWorkingSet { get; }
        public string DataLocation { get; }
    }
}
