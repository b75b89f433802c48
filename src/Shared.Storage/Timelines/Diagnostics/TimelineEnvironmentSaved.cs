/*
 * Change notification carrying an environment before and after a save: a null before means a
 * creation, a null after means a deletion, and both null is rejected.
 */
using System;

namespace Shared.Storage.Timelines.Diagnostics
{
    public class TimelineEnvironmentSaved
    {
        /// <summary>
        /// The id is taken from the before state when present, otherwise from the after state, so
        /// it works for creations and deletions alike.
        /// </summary>
        public string EnvironmentId => TimelineEnvironmentBeforeSave?.Environment.EnvironmentId ?? TimelineEnvironmentAfterSave.Environment.EnvironmentId;
        
        public TimelineEnvironment TimelineEnvironmentBeforeSave { get; }
        
        public TimelineEnvironment TimelineEnvironmentAfterSave { get; }

        public TimelineEnvironmentSaved(TimelineEnvironment timelineEnvironmentBeforeSave, TimelineEnvironment timelineEnvironmentAfterSave)
        {
            if (timelineEnvironmentBeforeSave == null && timelineEnvironmentAfterSave == null)
            {
                throw new ArgumentNullException(nameof(timelineEnvironmentAfterSave));
            }

            TimelineEnvironmentBeforeSave = timelineEnvironmentBeforeSave;
            TimelineEnvironmentAfterSave = timelineEnvironmentAfterSave;
        }
    }
}
