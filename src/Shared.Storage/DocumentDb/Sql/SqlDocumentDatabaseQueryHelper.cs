/*
 * Runs document reads against an IDatabaseQueryable, such as the transaction that the provider
 * transaction passes in, splitting each query into batches. For every batch, the provider supplies
 * SQL text and EnumerateParameters supplies matching named parameters. Rows come back as object
 * arrays and are mapped by fixed column position into rows, metadata or timestamps. The query
 * methods run this synchronous enumeration on the thread pool, while counts are summed from one
 * scalar per batch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Shared.Storage.Databases;

namespace Shared.Storage.DocumentDb.Sql
{
    public class SqlDocumentDatabaseQueryHelper
    {
        private readonly ISqlDocumentDatabaseProvider _documentDatabaseProvider;

        public SqlDocumentDatabaseQueryHelper(ISqlDocumentDatabaseProvider documentDatabaseProvider)
        {
            _documentDatabaseProvider = documentDatabaseProvider;
        }

        public Task<DocumentRow[]> QueryAsync(IDatabaseQueryable queryable, string documentType, DocumentQuery query, CancellationToken cancellationToken)
        {
            // DoBatchQuery is synchronous, so it is wrapped in Task.Run; the token also cancels
            // the task if it has not yet started.
            return Task.Run(() => DoBatchQuery(query, documentType, queryable, _documentDatabaseProvider.QuerySql, CreateDocumentRow, cancellationToken), cancellationToken);
        }

        public Task<DocumentMetadata[]> QueryMetadataAsync(IDatabaseQueryable queryable, string documentType, DocumentQuery query, CancellationToken cancellationToken)
        {
            return Task.Run(() => DoBatchQuery(query, documentType, queryable, _documentDatabaseProvider.QueryMetadataSql, CreateDocumentMetadata, cancellationToken), cancellationToken);
        }

        public Task<DocumentTimestamp[]> QueryTimestampsAsync(IDatabaseQueryable queryable, string documentType, DocumentQuery query, CancellationToken cancellationToken)
        {
            return Task.Run(() => DoBatchQuery(query, documentType, queryable, _documentDatabaseProvider.QueryTimestampsSql, CreateDocumentTimestamp, cancellationToken), cancellationToken);
        }

        public async Task<int> CountAsync(IDatabaseQueryable queryable, string documentType, DocumentQuery query, CancellationToken cancellationToken)
        {
            DocumentQuery[] batches = query.Batch();
            int rowCount = 0;
            foreach (DocumentQuery batch in batches)
            {
                string sql = _documentDatabaseProvider.CountSql(batch);
                DbQueryParameter[] parameters = EnumerateParameters(documentType, batch).ToArray();
                // Each batch returns one scalar count, and summing them gives the count for the
                // whole query.
                rowCount += (await queryable.ExecuteScalarAsync(sql, parameters, cancellationToken).ConfigureAwait(false)).AsInt32();
            }
            return rowCount;
        }

        /// <summary>
        /// Parameter names are numbered from 1 within each list, so Ids ["a","b"] become Id1 and
        /// Id2, and these names must agree with the provider's SQL for the same batch. DocumentType
        /// is always sent, and Timestamp only when set. A null list adds nothing.
        /// </summary>
        public IEnumerable<DbQueryParameter> EnumerateParameters(string documentType, DocumentQuery query)
        {
            yield return DbQueryParameter.Create("DocumentType", documentType);
            if (query.Ids != null)
                for (int i = 0; i < query.Ids.Length; i++)
                    yield return DbQueryParameter.Create($"Id{i + 1}", query.Ids[i]);
            if (query.Keys != null)
                for (int i = 0; i < query.Keys.Length; i++)
                    yield return DbQueryParameter.Create($"Key{i + 1}", query.Keys[i]);
            if (query.Indexes != null)
                for (int i = 0; i < query.Indexes.Length; i++)
                    yield return DbQueryParameter.Create($"IndexValue{i + 1}", query.Indexes[i]);
            if (query.Owners != null)
                for (int i = 0; i < query.Owners.Length; i++)
                    yield return DbQueryParameter.Create($"Owner{i + 1}", query.Owners[i]);
            if (query.Timestamp != null)
                yield return DbQueryParameter.Create("Timestamp", query.Timestamp);
        }

        private T[] DoBatchQuery<T>(DocumentQuery query, string documentType, IDatabaseQueryable queryable, Func<DocumentQuery, string> querySql, Func<object[], T> create, CancellationToken cancellationToken)
        {
            // Batches run one after another, and ToArray forces every row to be read within this
            // call.
            return query.Batch().SelectMany(documentQuery => EnumerateValues(queryable, querySql(documentQuery), EnumerateParameters(documentType, documentQuery).ToArray(), cancellationToken).Select(create)).ToArray();
        }

        private static IEnumerable<object[]> EnumerateValues(IDatabaseQueryable queryable, string sql, DbQueryParameter[] parameters, CancellationToken cancellationToken)
        {
            foreach (object[] row in queryable.EnumerateValues(sql, parameters))
            {
                // Checked once per row, so a long result can be stopped between rows.
                cancellationToken.ThrowIfCancellationRequested();
                yield return row;
            }
        }

        /// <summary>
        /// Expects the provider's query SQL to return metadata in columns 0 to 5 and content in
        /// column 6.
        /// </summary>
        private DocumentRow CreateDocumentRow(object[] row)
        {
            return new DocumentRow(row[6].AsString(), CreateDocumentMetadata(row));
        }

        private DocumentMetadata CreateDocumentMetadata(object[] row)
        {
            // Column order is id, key, index, owner, update time, timestamp, matching the
            // DocumentMetadata constructor and the order CreateAsync uses.
            return new DocumentMetadata(row[0].AsString(), row[1].AsString(), row[2].AsString(), row[3].AsString(), row[4].AsUtcDateTime(), row[5].AsString());
        }

        private DocumentTimestamp CreateDocumentTimestamp(object[] row)
        {
            // Takes the first two columns of the timestamps query, in order.
            return new DocumentTimestamp(row[0].AsString(), row[1].AsString());
        }
    }
}
