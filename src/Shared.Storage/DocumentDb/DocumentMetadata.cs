/*
 * Immutable record of a stored document's id, key, index, owner, last update time in UTC and
 * timestamp string, with value equality over all six fields.
 */
using System;

namespace Shared.Storage.DocumentDb
{
    public class DocumentMetadata
    {
        public string Id { get; }
        public string Key { get; }
        public string Index { get; }
        public string Owner { get; }
        public DateTime UpdatedUtcTime { get; }
        public string Timestamp { get; }

        public DocumentMetadata(string id, string key, string index, string owner, DateTime updatedUtcTime, string timestamp)
        {
            Id = id;
            Key = key;
            Index = index;
            Owner = owner;
            UpdatedUtcTime = updatedUtcTime;
            Timestamp = timestamp;
        }

        /// <summary>
        /// Copy with only the id replaced; the transaction uses it when an update must target the
        /// id read from storage.
        /// </summary>
        public DocumentMetadata WithId(string id)
        {
            return new DocumentMetadata(id, Key, Index, Owner, UpdatedUtcTime, Timestamp);
        }

        /// <summary>
        /// Combines the six field hashes by multiplying by 397 and xoring. Null strings contribute
        /// 0, and unchecked lets the multiplication wrap instead of throwing on overflow.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = (Id != null ? Id.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Key != null ? Key.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Index != null ? Index.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Owner != null ? Owner.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ UpdatedUtcTime.GetHashCode();
                hashCode = (hashCode * 397) ^ (Timestamp != null ? Timestamp.GetHashCode() : 0);
                return hashCode;
            }
        }

        // ReSharper disable once ArrangeTypeMemberModifiers
        public override bool Equals(object obj)
        {
            // A null argument, or one that is not a DocumentMetadata, becomes null after the cast
            // and compares unequal.
            return Equals(obj as DocumentMetadata);
        }

        public override string ToString()
        {
            return $"Id: {Id}; Key: {Key}; Index: {Index}; Owner: {Owner}; UpdatedUtcTime: {UpdatedUtcTime} Timestamp: {Timestamp}";
        }

        protected bool Equals(DocumentMetadata other)
        {
            // Strings are compared ordinally and case-sensitively, and a field that is null on
            // both sides counts as equal.
            return other != null && string.Equals(Id, other.Id) && string.Equals(Key, other.Key) && string.Equals(Index, other.Index) && string.Equals(Owner, other.Owner) && UpdatedUtcTime == other.UpdatedUtcTime && string.Equals(Timestamp, other.Timestamp);
        }

    }
}
