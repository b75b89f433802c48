/*
 * Turns a SqlChangeLog into a flat row and back. Each RandomSequence is stored as its Format()
 * text and read back with RandomSequence.Parse. The committed range is split into two columns,
 * CommitedFrom and CommitedTo.
 */
using System;
using Shared.Storage.Timelines.ChangeLogs;

namespace Shared.Storage.Databases.Sql.Timelines.Dto
{
    public class ChangeLogDto
    {
        public string ChangeLogKey { get; set; }
        public string Timestamp { get; set; }
        public DateTime UpdatedUtcTime { get; set; }
        public int ContentSize { get; set; }
        public string ContinuesFrom { get; set; }
        public string CommitedFrom { get; set; }
        public string CommitedTo { get; set; }

        /// <summary>
        /// UpdatedUtcTime is set to the current UTC time on every conversion; it is not taken from
        /// the change log.
        /// </summary>
        public static ChangeLogDto CreateFrom(SqlChangeLog changeLog)
        {
            return new ChangeLogDto
            {
                ChangeLogKey = changeLog.ChangeLog.ChangeLogKey,
                Timestamp = changeLog.ChangeLog.Timestamp?.Format(),
                UpdatedUtcTime = DateTime.UtcNow,
                ContentSize = changeLog.ContentSize,
                ContinuesFrom = changeLog.ChangeLog.ContinuesFrom?.Format(),
                CommitedFrom = changeLog.ChangeLog.CommitedRange?.From.Format(),
                CommitedTo = changeLog.ChangeLog.CommitedRange?.To.Format()
            };
        }

        public SqlChangeLog CreateChangeLog()
        {
            // A null CommitedFrom means the change log has no committed range, and in that case
            // CommitedTo is not parsed at all.
            var commitedRange = CommitedFrom == null
                ? null
                : new RandomSequenceRange(RandomSequence.Parse(CommitedFrom), RandomSequence.Parse(CommitedTo));
            return new SqlChangeLog(
                new ChangeLog(ChangeLogKey, RandomSequence.Parse(ContinuesFrom), commitedRange, RandomSequence.Parse(Timestamp)),
                ContentSize);
        }
    }
}
