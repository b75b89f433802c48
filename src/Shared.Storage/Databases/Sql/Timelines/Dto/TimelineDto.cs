/*
 * Turns a Timeline into a storable row and rebuilds it. Change logs are held only by key as
 * TimelineChangeLogDto, so rebuilding needs a dictionary of already loaded change logs. The last
 * update, device update state and properties come from their own rows and are passed in
 * separately. Timestamps and the update protocol are stored as their formatted text.
 */
using System.Collections.Generic;
using System.Linq;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace Shared.Storage.Databases.Sql.Timelines.Dto
{
    public class TimelineDto
    {
        private TimelineChangeLogDto[] _undoChangeLogs = new TimelineChangeLogDto[0];

        public string TimelineKey { get; set; }
        public string SingleInstanceKey { get; set; }
        public string Timestamp { get; set; }
        public int OwnerId { get; set; }
        public string PublishKey { get; set; }
        public string Name { get; set; }
        public string EnvironmentId { get; set; }
        public ChangeLogSchema Schema { get; set; }
        public string UpdateProtocol { get; set; }
        public TimelineChangeLogDto PublicChangeLog { get; set; }
        public TimelineChangeLogDto PrivateChangeLog { get; set; }

        public TimelineChangeLogDto[] UndoChangeLogs
        {
            get => _undoChangeLogs;
            // UndoChangeLogs is never null: assigning null stores an empty array instead.
            // CreateTimeline relies on this when it enumerates the undo logs without a check.
            set => _undoChangeLogs = value ?? new TimelineChangeLogDto[0];
        }

        public static TimelineDto CreateFrom(Timeline timeline)
        {
            return new TimelineDto
            {
                TimelineKey = timeline.TimelineKey,
                SingleInstanceKey = timeline.SingleInstanceKey,
                Timestamp = timeline.Timestamp?.Format(),
                OwnerId = timeline.OwnerId,
                PublishKey = timeline.PublishKey,
                Name = timeline.Name,
                EnvironmentId = timeline.EnvironmentId,
                Schema = timeline.Schema,
                UpdateProtocol = timeline.UpdateProtocol.Format(),
                PublicChangeLog = CreateChangeLogDto(timeline.PublicChangeLog),
                PrivateChangeLog = CreateChangeLogDto(timeline.PrivateChangeLog),
                UndoChangeLogs = timeline.UndoChangeLogs.Select(CreateChangeLogDto).ToArray()
            };
        }

        /// <summary>Builds the timeline; its change logs are taken from changeLogs by key.</summary>
        public Timeline CreateTimeline(
            DeviceUpdateStateDto deviceUpdateState,
            TimelineLastUpdateDto lastUpdate,
            Dictionary<string, ChangeLog> changeLogs,
            TimelinePropertyDto[] properties)
        {
            // Every referenced change log key must be in changeLogs, or the dictionary indexer
            // throws KeyNotFoundException. A null public or private reference gives a null change
            // log. Select is deferred, so the undo log lookups run only when the timeline
            // enumerates that sequence. lastUpdate, deviceUpdateState and properties become null
            // when null is passed.
            return new Timeline(
                TimelineKey,
                PublishKey,
                Name,
                OwnerId,
                EnvironmentId,
                Schema,
                SingleInstanceKey,
                TimelineUpdateProtocolParser.Parse(UpdateProtocol),
                RandomSequence.Parse(Timestamp),
                PublicChangeLog == null ? null : changeLogs[PublicChangeLog.ChangeLogKey],
                PrivateChangeLog == null ? null : changeLogs[PrivateChangeLog.ChangeLogKey],
                UndoChangeLogs.Select(cl => changeLogs[cl.ChangeLogKey]),
                lastUpdate?.CreateTimelineLastUpdate(),
                deviceUpdateState?.CreateDeviceUpdateState(),
                properties?.Select(p => p.CreateTimelineProperty()));
        }

        /// <summary>
        /// Returns null for a null change log, so a timeline without a public or private log stores
        /// null in that column.
        /// </summary>
        private static TimelineChangeLogDto CreateChangeLogDto(ChangeLog changeLog)
        {
            return changeLog == null ? null : new TimelineChangeLogDto { ChangeLogKey = changeLog.ChangeLogKey };
        }
    }
}
