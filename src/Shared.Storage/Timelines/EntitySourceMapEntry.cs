namespace Shared.Storage.Timelines
{
    /// <summary>Maps a client-side entity source id to the timeline entity and its latest change in the public change log.</summary>
    public class EntitySourceMapEntry
    {
        public byte EntityTypeId { get; }
        public string EntitySourceId { get; }
        public int EntityId { get; }
        /// <summary>
        /// Sequence of the entity's latest change; entries are immutable, so a newer change needs a
        /// new entry.
        /// </summary>
        public int CurrentChangeSequence { get; }

        public EntitySourceMapEntry(byte entityTypeId, string entitySourceId, int entityId, int currentChangeSequence)
        {
            EntityTypeId = entityTypeId;
            EntitySourceId = entitySourceId;
            EntityId = entityId;
            CurrentChangeSequence = currentChangeSequence;
        }
    }
}
