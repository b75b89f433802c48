/*
 * Pairs a document's content string with its metadata; this is the form the transaction passes to
 * the provider and maps back from query results.
 */
namespace Shared.Storage.DocumentDb
{
    public class DocumentRow
    {
        public string Content { get; private set; }
        public DocumentMetadata Metadata { get; private set; }

        public DocumentRow(string content, DocumentMetadata metadata)
        {
            Content = content;
            Metadata = metadata;
        }
    }
}
