/*
 * Produces SQL strings for one shared Document table, and every statement names the DocumentType
 * column. Query, metadata, timestamp, count and delete statements share WhereSql, which adds an in
 * list for each filled query filter and an optional timestamp check. Inserts and updates use fixed
 * parameter names. Only text is returned, and callers bind the parameters.
 */
using System.Linq;

namespace Shared.Storage.DocumentDb.Sql
{
    /// <summary>The SQL of the document table; parameters are named as SqlDocumentDatabaseQueryHelper.EnumerateParameters names them.</summary>
    public class SqlDocumentDatabaseProvider : ISqlDocumentDatabaseProvider
    {
        public string QuerySql(DocumentQuery query)
        {
            return "select Id, Key, IndexValue, Owner, UpdatedUtcTime, Timestamp, Content from Document" + WhereSql(query);
        }

        public string QueryMetadataSql(DocumentQuery query)
        {
            return "select Id, Key, IndexValue, Owner, UpdatedUtcTime, Timestamp from Document" + WhereSql(query);
        }

        public string QueryTimestampsSql(DocumentQuery query)
        {
            return "select Id, Timestamp from Document" + WhereSql(query);
        }

        public string CountSql(DocumentQuery query)
        {
            return "select count(*) from Document" + WhereSql(query);
        }

        public string CreateDocumentSql()
        {
            return "insert into Document (Id, Key, IndexValue, Owner, UpdatedUtcTime, Timestamp, Content, DocumentType) " +
                   "values (@Id, @Key, @IndexValue, @Owner, @UpdatedUtcTime, @Timestamp, @Content, @DocumentType)";
        }

        public string UpdateDocumentSql(bool withKey, bool withTimestamp)
        {
            return "update Document set " + (withKey ? "Key = @Key, " : "") +
                   "IndexValue = @IndexValue, Owner = @Owner, Content = @Content, UpdatedUtcTime = @UpdatedUtcTime, Timestamp = @NewTimestamp " +
                   "where DocumentType = @DocumentType and Id = @Id" + (withTimestamp ? " and Timestamp = @Timestamp" : "");
        }

        public string UpdateTimestampSql(bool withTimestamp)
        {
            return "update Document set Timestamp = @NewTimestamp, UpdatedUtcTime = @UpdatedUtcTime " +
                   "where DocumentType = @DocumentType and Id = @Id" + (withTimestamp ? " and Timestamp = @Timestamp" : "");
        }

        public string DeleteDocumentSql(DocumentQuery query)
        {
            return "delete from Document" + WhereSql(query);
        }

        private static string WhereSql(DocumentQuery query)
        {
            return " where DocumentType = @DocumentType" +
                   InSql("Id", query.Ids) +
                   InSql("Key", query.Keys) +
                   InSql("IndexValue", query.Indexes) +
                   InSql("Owner", query.Owners) +
                   (query.Timestamp != null ? " and Timestamp = @Timestamp" : "");
        }

        private static string InSql(string column, string[] values)
        {
            return values == null
                ? ""
                : " and " + column + " in (" + string.Join(", ", values.Select((v, i) => "@" + column + (i + 1))) + ")";
        }
    }
}
