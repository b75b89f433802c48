/*
 * Immutable pair of a document id and its timestamp string, with value equality on both fields.
 */
namespace Shared.Storage.DocumentDb
{
    public class DocumentTimestamp
    {
        public string Id { get; }
        public string Timestamp { get; }

        public DocumentTimestamp(string id, string timestamp)
        {
            Id = id;
            Timestamp = timestamp;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Same scheme as DocumentMetadata: null fields hash as 0, and the multiply-by-397
                // and xor wraps on overflow inside unchecked.
                var hashCode = (Id != null ? Id.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Timestamp != null ? Timestamp.GetHashCode() : 0);
                return hashCode;
            }
        }

        // ReSharper disable once ArrangeTypeMemberModifiers
        public override bool Equals(object obj)
        {
            return Equals(obj as DocumentTimestamp);
        }

        public override string ToString()
        {
            return $"Id: {Id}; Timestamp: {Timestamp}";
        }

        protected bool Equals(DocumentTimestamp other)
        {
            // Compares both fields ordinally; a null argument, or a different type passed through
            // Equals(object), gives false.
            return (other != null) && string.Equals(Id, other.Id) && string.Equals(Timestamp, other.Timestamp);
        }
    }
}
