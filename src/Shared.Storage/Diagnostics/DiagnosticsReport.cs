/*
 * Turns host, process, user, timeline, history and report objects into a tree of diagnostics
 * report types. Each type is built by its own static Create method, because the constructors are
 * private. DiagnosticsReport converts every input array element by element into the matching
 * report type. DiagnosticsReportChangeLog reduces a change log to its key and its formatted
 * position strings.
 */
using System.Diagnostics;
using System.Linq;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.DeviceInformation;
using Oblatix.ManicTime.Shared.SystemInformation;
using Shared.Storage.Reporting;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.Diagnostics;
using Shared.Storage.Users;

namespace Shared.Storage.Diagnostics
{
    public class DiagnosticsReport
    {
        /// <summary>
        /// A null input array leaves the matching property null rather than empty, because each
        /// projection uses ?.; the System section is built in every case.
        /// </summary>
        private DiagnosticsReport(HostEnvironmentType hostEnvironmentType, SystemInfo systemInfo, DeviceInfo deviceInfo, Process process, string dataLocation,
            ServerUser[] users, TimelineEnvironment[] timelineEnvironments, Timeline[] timelines, TimelineHistoryEntry[] timelineHistory, Report[] reports)
        {
            System = DiagnosticsReportSystem.Create(hostEnvironmentType, systemInfo, deviceInfo, process, dataLocation);
            Users = users?.Select(DiagnosticsReportUser.Create).ToArray();
            TimelineEnvironments = timelineEnvironments?.Select(DiagnosticsReportTimelineEnvironment.Create).ToArray();
            Timelines = timelines?.Select(DiagnosticsReportTimeline.Create).ToArray();
            TimelineHistoryEntries = timelineHistory?.Select(DiagnosticsReportTimelineHistoryEntry.Create).ToArray();
            Reports = reports?.Select(DiagnosticsReportReport.Create).ToArray();
        }

        /// <summary>
        /// Forwards every argument unchanged to the private constructor, so this is the only way to
        /// build a report.
        /// </summary>
        public static DiagnosticsReport Create(HostEnvironmentType hostEnvironmentType, SystemInfo systemInfo, DeviceInfo deviceInfo,
            Process process, string dataLocation, ServerUser[] users, TimelineEnvironment[] timelineEnvironments, Timeline[] timelines, TimelineHistoryEntry[] timelineHistory, Report[] reports)
        {
            return new(hostEnvironmentType, systemInfo, deviceInfo, process, dataLocation, users, timelineEnvironments, timelines, timelineHistory, reports);
        }

        public DiagnosticsReportSystem System { get; }
        public DiagnosticsReportUser[] Users { get; }
        public DiagnosticsReportTimelineEnvironment[] TimelineEnvironments { get; }
        public DiagnosticsReportTimeline[] Timelines { get; }
        public DiagnosticsReportTimelineHistoryEntry[] TimelineHistoryEntries { get; }

        public DiagnosticsReportReport[] Reports { get; }
    }

    public class DiagnosticsReportChangeLog
    {
        /// <summary>
        /// Expects a non-null change log; Create checks for null before calling here.
        /// </summary>
        private DiagnosticsReportChangeLog(ChangeLog changeLog)
        {
            ChangeLogKey = changeLog.ChangeLogKey;

            // Each position becomes its formatted string, or null when the change log has no
            // ContinuesFrom value or no committed range.
            ContinuesFrom = changeLog.ContinuesFrom?.Format();
            CommitedFrom = changeLog.CommitedRange?.From.Format();
            CommitedTo = changeLog.CommitedRange?.To.Format();
        }

        public static DiagnosticsReportChangeLog Create(ChangeLog changeLog)
        {
            // A null change log gives a null entry instead of an object whose fields are all null.
            return changeLog == null ? null : new(changeLog);
        }

        public string ChangeLogKey { get; }
        public string ContinuesFrom { get; }
        public string CommitedFrom { get; }
        public string CommitedTo { get; }
    }
}
