/*
 * One environment row of the report; the updater compares rows by Timestamp to decide whether a
 * row needs rewriting.
 */
using System;
using System.Collections.Generic;

namespace Shared.Storage.Reporting.EnvironmentReporting
{
    public class ReportEnvironment
    {
        public string EnvironmentId { get; set; }
        public string DeviceName { get; set; }
        public string DeviceDisplayName { get; set; }
        public DateTime UpdatedUtcTime { get; set; }
        public RandomSequence Timestamp { get; set; }
        public Dictionary<string, string> Other { get; set; }
    }
}
