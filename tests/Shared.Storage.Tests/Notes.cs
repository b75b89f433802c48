/*
 * Defines the note types used by the document database tests. NoteDocument's configuration tells
 * the document store its id, key, index, owner, update time and computed timestamp. Note is an
 * immutable record whose caching configuration converts between Note and NoteDocument.
 */
using System;
using Shared.Storage.DocumentDb;

namespace Shared.Storage.Tests
{
    public class NoteDocument
    {
        public int NoteId { get; set; }
        public string Name { get; set; }
        public string Folder { get; set; }
        public string OwnerId { get; set; }
        public DateTime UpdatedUtcTime { get; set; }
        public string Timestamp { get; set; }
        public string Text { get; set; }

        /// <summary>
        /// The timestamp is left out of the stored body. A new one is computed by parsing the given
        /// value and taking Next, and SetUpdateDocumentMetadata copies the stored timestamp into
        /// the document it is handed and returns that document.
        /// </summary>
        public static DocumentConfiguration<NoteDocument> Configuration { get; } = DocumentConfiguration.Create<NoteDocument>()
            .SetDocumentType("Note")
            .SetId(d => d.NoteId)
            .SetKey(d => d.Name)
            .SetIndex(d => d.Folder)
            .SetOwner(d => d.OwnerId)
            .SetUpdatedUtcTime(d => d.UpdatedUtcTime)
            .SetComputedTimestamp(d => d.Timestamp, t => RandomSequence.Parse(t).Next().Format())
            .DoNotSerialize(d => d.Timestamp)
            .SetUpdateDocumentMetadata((d, dm) =>
            {
                d.Timestamp = dm.Timestamp;
                return d;
            });
    }

    public record Note(int NoteId, string Name, string Text, RandomSequence Timestamp, DateTime UpdatedUtcTime)
    {
        /// <summary>
        /// Folder and OwnerId are not carried by Note, so a Note turned back into a NoteDocument
        /// has them null. A null Note timestamp becomes a null string.
        /// </summary>
        public static DocumentDatabaseWithCachingConfiguration<Note, int, NoteDocument> CachingConfiguration(TimeSpan maxCacheAge) =>
            DocumentDatabaseWithCachingConfiguration.Create<Note, int, NoteDocument>(
                NoteDocument.Configuration,
                d => new Note(d.NoteId, d.Name, d.Text, RandomSequence.Parse(d.Timestamp), d.UpdatedUtcTime),
                int.Parse,
                n => new NoteDocument { NoteId = n.NoteId, Name = n.Name, Text = n.Text, Timestamp = n.Timestamp?.Format(), UpdatedUtcTime = n.UpdatedUtcTime },
                id => id.ToString(),
                n => n.NoteId,
                n => n.Timestamp,
                n => n.UpdatedUtcTime,
                maxCacheAge);
    }
}
