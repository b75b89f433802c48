/*
 * Copies a timeline environment into a diagnostics report entry, with its timestamp formatted as
 * text. Create returns null for a null environment.
 */
using System;
using System.Collections.Generic;
using Shared.Storage.Timelines.Diagnostics;

namespace Shared.Storage.Diagnostics
{
    public class DiagnosticsReportTimelineEnvironment
    {
        private DiagnosticsReportTimelineEnvironment(TimelineEnvironment environment)
        {
            EnvironmentId = environment.Environment.EnvironmentId;
            DeviceDisplayName = environment.DeviceDisplayName;
            UpdatedUtcTime = environment.UpdatedUtcTime;
            Timestamp = environment.Timestamp?.Format();
            // A new Dictionary is filled from the environment's pairs, so later changes to the
            // source do not reach the report. The copy uses the default comparer, not the
            // source's.
            Environment = new Dictionary<string, string>(environment.Environment);
        }

        public static DiagnosticsReportTimelineEnvironment Create(TimelineEnvironment environment)
        {
            return environment == null ? null : new(environment);
        }

        public string EnvironmentId { get; }
        public string DeviceDisplayName { get; }
        public DateTime UpdatedUtcTime { get; }
        public string Timestamp { get; }
        public Dictionary<string, string> Environment { get; }
    }
}
