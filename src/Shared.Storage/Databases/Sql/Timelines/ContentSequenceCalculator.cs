namespace Shared.Storage.Databases.Sql.Timelines
{
    /// <summary>Places change sequences in content blocks of a fixed size: block i holds sequences i*size to (i+1)*size-1.</summary>
    public class ContentSequenceCalculator
    {
        private readonly int _contentSize;

        /// <summary>
        /// contentSize must be positive; zero makes the index division throw.
        /// </summary>
        public ContentSequenceCalculator(int contentSize)
        {
            _contentSize = contentSize;
        }

        public int GetContentIndexBySequence(int sequence)
        {
            // With size 100, sequence 250 falls in block 2.
            return sequence / _contentSize;
        }

        public int GetLastContentSequenceFromIndex(int contentIndex)
        {
            // With size 100, block 2 ends at 299.
            return (contentIndex + 1) * _contentSize - 1;
        }

        public bool IsLastSequence(int sequence)
        {
            // With size 100, this is true for 99, 199 and 299.
            return (sequence + 1) % _contentSize == 0;
        }

        /// <summary>Returns the last sequence of the change row that holds the sequence: the block's last sequence if the block is full, else the sequence itself.</summary>
        public int GetLastContentSequence(int sequence, int lastCommitedSequence)
        {
            var lastContentSequence = GetLastContentSequenceFromIndex(GetContentIndexBySequence(sequence));
            // With size 100 and sequence 250: committed 320 gives 299 (the block is full), while
            // committed 270 gives 250.
            return lastContentSequence <= lastCommitedSequence ? lastContentSequence : sequence;
        }
    }
}
