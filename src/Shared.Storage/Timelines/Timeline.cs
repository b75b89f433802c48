/*
 * Immutable snapshot of a stored timeline: its identity, schema, public, private and undo change
 * logs, update state and named properties. To change a timeline, a new instance is built with
 * every other field copied, as UpdateChangeLog, SetTimestamp and TimelineService do. The
 * constructor turns null undo logs and properties into empty collections, so readers can enumerate
 * them without null checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace Shared.Storage.Timelines
{
    public class Timeline
    {
        public string TimelineKey { get; }
        public string PublishKey { get; }
        public string Name { get; }
        public int OwnerId { get; }
        public string EnvironmentId { get; }
        public ChangeLogSchema Schema { get; }
        public string SingleInstanceKey { get; }
        public TimelineUpdateProtocol? UpdateProtocol { get; }
        public RandomSequence Timestamp { get; }
        public ChangeLog PublicChangeLog { get; }
        public ChangeLog PrivateChangeLog { get; }
        public ChangeLog[] UndoChangeLogs { get; }
        public TimelineLastUpdate LastUpdate { get; }
        public DeviceUpdateState DeviceUpdateState { get; }
        public IReadOnlyDictionary<string, TimelineProperty> Properties { get; }

        /// <summary>
        /// Both keys are null when the matching change log is absent.
        /// </summary>
        public string PublicChangeLogKey => PublicChangeLog?.ChangeLogKey;
        public string PrivateChangeLogKey => PrivateChangeLog?.ChangeLogKey;

        /// <summary>A null lastUpdate becomes the current time, as a saved timeline must have a last update.</summary>
        public Timeline(
            string timelineKey,
            string publishKey,
            string name,
            int ownerId,
            string environmentId,
            ChangeLogSchema schema,
            string singleInstanceKey,
            TimelineUpdateProtocol? updateProtocol,
            RandomSequence timestamp,
            ChangeLog publicChangeLog,
            ChangeLog privateChangeLog,
            IEnumerable<ChangeLog> undoChangeLogs,
            TimelineLastUpdate lastUpdate,
            DeviceUpdateState deviceUpdateState,
            IEnumerable<TimelineProperty> properties)
        {
            TimelineKey = timelineKey;
            PublishKey = publishKey;
            Name = name;
            OwnerId = ownerId;
            EnvironmentId = environmentId;
            Schema = schema;
            SingleInstanceKey = singleInstanceKey;
            UpdateProtocol = updateProtocol;
            Timestamp = timestamp;
            PublicChangeLog = publicChangeLog;
            PrivateChangeLog = privateChangeLog;
            // Copies the sequence into a new array, so later changes to the caller's collection do
            // not show here.
            UndoChangeLogs = undoChangeLogs?.ToArray() ?? new ChangeLog[0];
            LastUpdate = lastUpdate ?? new TimelineLastUpdate(DateTime.UtcNow);
            DeviceUpdateState = deviceUpdateState;
            // Properties are keyed by name; two properties with the same name make ToDictionary
            // throw an ArgumentException.
            Properties = (properties ?? Enumerable.Empty<TimelineProperty>()).ToDictionary(p => p.Name);
        }

        /// <summary>Returns a copy in which the public, private or undo change log with the key of the given change log is replaced by it.</summary>
        public Timeline UpdateChangeLog(ChangeLog changeLog)
        {
            // Matching is by key, so a log whose key is held by both the public slot and an undo
            // slot replaces both; if no key matches, the copy equals the original. changeLog must
            // not be null, because its key is read on every comparison.
            return new Timeline(
                TimelineKey,
                PublishKey,
                Name,
                OwnerId,
                EnvironmentId,
                Schema,
                SingleInstanceKey,
                UpdateProtocol,
                Timestamp,
                PublicChangeLog?.ChangeLogKey == changeLog.ChangeLogKey ? changeLog : PublicChangeLog,
                PrivateChangeLog?.ChangeLogKey == changeLog.ChangeLogKey ? changeLog : PrivateChangeLog,
                UndoChangeLogs.Select(cl => cl.ChangeLogKey == changeLog.ChangeLogKey ? changeLog : cl),
                LastUpdate,
                DeviceUpdateState,
                Properties.Values);
        }

        /// <summary>
        /// Returns a copy that differs only in its timestamp.
        /// </summary>
        public Timeline SetTimestamp(RandomSequence timestamp)
        {
            return new Timeline(
                TimelineKey,
                PublishKey,
                Name,
                OwnerId,
                EnvironmentId,
                Schema,
                SingleInstanceKey,
                UpdateProtocol,
                timestamp,
                PublicChangeLog,
                PrivateChangeLog,
                UndoChangeLogs,
                LastUpdate,
                DeviceUpdateState,
                Properties.Values);
        }

        /// <summary>Returns the id of the last change of the public change log, or null if it has none.</summary>
        public RandomSequence GetLastChangeId()
        {
            // Falls back to ContinuesFrom when the public change log has no committed range, so
            // the result is null only when there is no public log or both values are null.
            return PublicChangeLog?.CommitedRange?.To ?? PublicChangeLog?.ContinuesFrom;
        }
    }
}
