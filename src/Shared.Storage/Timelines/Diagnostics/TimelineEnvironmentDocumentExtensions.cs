/*
 * Turns a stored document back into a TimelineEnvironment by parsing the timestamp string into a
 * RandomSequence; a null document yields null.
 */
using System.Dynamic;

namespace Shared.Storage.Timelines.Diagnostics
{
    public static class TimelineEnvironmentDocumentExtensions
    {
        public static TimelineEnvironment CreateTimelineEnvironment(this TimelineEnvironmentDocument document)
        {
            if (document == null)
            {
                return null;
            }

            // The constructor throws if Environment or its EnvironmentId is null.
            return new TimelineEnvironment(document.Environment, document.DeviceDisplayName, document.UpdatedUtcTime, RandomSequence.Parse(document.Timestamp));
        }
    }
}
