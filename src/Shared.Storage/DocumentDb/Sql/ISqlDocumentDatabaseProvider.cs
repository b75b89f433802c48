/*
 * Builds the SQL text for each document table operation. The query-based methods take the
 * DocumentQuery that shapes their filters, and the update methods take flags that add optional
 * parts.
 */
namespace Shared.Storage.DocumentDb.Sql
{
    public interface ISqlDocumentDatabaseProvider
    {
        string QuerySql(DocumentQuery query);
        string QueryMetadataSql(DocumentQuery query);
        string QueryTimestampsSql(DocumentQuery query);
        string CountSql(DocumentQuery query);
        string CreateDocumentSql();
        string UpdateDocumentSql(bool withKey, bool withTimestamp);
        string UpdateTimestampSql(bool withTimestamp);
        string DeleteDocumentSql(DocumentQuery query);
    }
}
