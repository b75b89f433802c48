namespace Shared.Storage.Databases.Sql.Timelines
{
    /// <summary>A row of a change table: the last sequence a content row covers, and that content row.</summary>
    public class ChangeRow
    {
        /// <summary>
        /// Change rows are keyed by this sequence; ContentId names the content row holding the
        /// changes.
        /// </summary>
        public int LastSequence { get; }
        public int ContentId { get; }

        public ChangeRow(int lastSequence, int contentId)
        {
            LastSequence = lastSequence;
            ContentId = contentId;
        }
    }
}
