/*
 * Describes the running program: the name of its entry assembly and the operating system it runs
 * on, fixed once in Current. DetectPlatform checks a short list of platforms in order and falls
 * back to a platform named "Unknown".
 */
using System.Reflection;
using System.Runtime.InteropServices;

namespace Oblatix.ManicTime.Shared.SystemInformation
{
    public class SystemInfo
    {
        /// <summary>
        /// Checked in this order; the first one the runtime reports wins.
        /// </summary>
        private static readonly OSPlatform[] KnownPlatforms =
        {
            OSPlatform.Linux, OSPlatform.Windows, OSPlatform.OSX, OSPlatform.FreeBSD
        };

        public SystemInfo(string applicationName, OSPlatform platform)
        {
            ApplicationName = applicationName;
            Platform = platform;
        }

        /// <summary>
        /// Built once, on first use of the type; the name is null when the runtime has no entry
        /// assembly.
        /// </summary>
        public static SystemInfo Current { get; } =
            new SystemInfo(Assembly.GetEntryAssembly()?.GetName().Name, DetectPlatform());

        public string ApplicationName { get; }

        public OSPlatform Platform { get; }

        private static OSPlatform DetectPlatform()
        {
            foreach (var platform in KnownPlatforms)
            {
                if (RuntimeInformation.IsOSPlatform(platform))
                {
                    return platform;
                }
            }

            // Reached only when none of the known platforms match, so callers still get a named
            // platform.
            return OSPlatform.Create("Unknown");
        }
    }
}
