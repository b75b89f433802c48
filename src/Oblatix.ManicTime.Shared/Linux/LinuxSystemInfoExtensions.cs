/*
 * Tells whether the system info reports Linux by comparing its Platform with OSPlatform.Linux.
 */
using System.Runtime.InteropServices;
using Oblatix.ManicTime.Shared.SystemInformation;

namespace Oblatix.ManicTime.Shared.Linux
{
    public static class LinuxSystemInfoExtensions
    {
        public static bool IsLinuxOperatingSystem(this SystemInfo info)
        {
            return info.Platform == OSPlatform.Linux;
        }
    }
}
