/*
 * Describes a change log by key, the sequence it continues from, its committed range and a
 * timestamp, with value equality over all four.
 */
using System;

namespace Shared.Storage.Timelines.ChangeLogs
{
    public class ChangeLog : IEquatable<ChangeLog>
    {
        public string ChangeLogKey { get; }
        public RandomSequence ContinuesFrom { get; }
        public RandomSequenceRange CommitedRange { get; }
        public RandomSequence Timestamp { get; }

        public ChangeLog(string changeLogKey, RandomSequence continuesFrom, RandomSequenceRange commitedRange, RandomSequence timestamp)
        {
            ChangeLogKey = changeLogKey;
            ContinuesFrom = continuesFrom;
            CommitedRange = commitedRange;
            Timestamp = timestamp;
        }

        public bool Equals(ChangeLog other)
        {
            // The static Equals on the three sequence fields treats null on both sides as equal;
            // the key compares ordinally with ==.
            return other != null
                && ChangeLogKey == other.ChangeLogKey
                && Equals(ContinuesFrom, other.ContinuesFrom)
                && Equals(CommitedRange, other.CommitedRange)
                && Equals(Timestamp, other.Timestamp);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ChangeLog);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(ChangeLogKey, ContinuesFrom, CommitedRange, Timestamp);
        }
    }
}
