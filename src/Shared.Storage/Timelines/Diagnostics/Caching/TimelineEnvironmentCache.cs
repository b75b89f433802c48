/*
 * Holds timeline environments in memory by environment id, loading them with the database's
 * GetAllAsync and taking later saves from its Observe stream as pairs of environment id and saved
 * value.
 */
using System.Reactive.Linq;
using Shared.Storage.Caching;

namespace Shared.Storage.Timelines.Diagnostics.Caching
{
    public class TimelineEnvironmentCache : TimestampedValueCache<string, TimelineEnvironment>
    {
        public TimelineEnvironment[] TimelineEnvironments => Values;

        public TimelineEnvironmentCache(TimelineEnvironmentDatabase timelineEnvironmentDatabase)
            : base(timelineEnvironmentDatabase.GetAllAsync, e => e?.Timestamp, e => e.Environment.EnvironmentId, timelineEnvironmentDatabase.Observe().Select(s => (s.EnvironmentId, s.TimelineEnvironmentAfterSave)))
        {
        }
    }
}
