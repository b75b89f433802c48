/*
 * Keeps one document per report kind in the document database, identified by the report's public
 * name and carrying only a timestamp. GetTimestampAsync reads the current timestamp. SaveAsync
 * creates the document, or updates it against a known timestamp, and returns the new one.
 * DeleteAsync removes the document only while its timestamp still matches, so the timestamp lets
 * callers detect a concurrent change. The constructor registers how the DTO maps to documents, and
 * that has to happen before any of these calls.
 */
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Helpers;
using Shared.Storage.Databases;
using Shared.Storage.DocumentDb;

namespace Shared.Storage.Reporting.Sql
{
    /// <summary>The document of a report kept beside the activity report, under the report's public name; its timestamp guards the report's rows.</summary>
    public class SqlReportDocument<TReportDto> where TReportDto : ReportDocumentDto, new()
    {
        /// <summary>
        /// The public form of the report name, used as the document id.
        /// </summary>
        private readonly string _publicReportName;
        private readonly SqlDocumentDatabase _documentDatabase;

        public SqlReportDocument(string documentType, string reportName, SqlDocumentDatabase documentDatabase)
        {
            _publicReportName = ReportNames.GetPublicName(reportName);
            _documentDatabase = documentDatabase;

            // The timestamp is kept out of the serialized body. Each save computes it as the Next
            // of the previous value, and the id and timestamp are copied back into the DTO from
            // the document metadata.
            _documentDatabase.Configure(DocumentConfiguration.Create<TReportDto>()
                .SetDocumentType(documentType)
                .SetId(r => r.ReportName, false)
                .DisableSequence()
                .SetComputedTimestamp(t => t.Timestamp, t => RandomSequence.Parse(t).Next().Format())
                .DoNotSerialize(t => t.Timestamp)
                .SetUpdateDocumentMetadata((r, dm) =>
                {
                    r.ReportName = dm.Id;
                    r.Timestamp = dm.Timestamp;
                    return r;
                }));
        }

        public async Task<RandomSequence> GetTimestampAsync(IDatabaseQueryable queryable, CancellationToken cancellationToken)
        {
            var reports = await _documentDatabase.GetAsync<TReportDto>(queryable, DocumentQuery.All.WithIds(_publicReportName), cancellationToken).ConfigureAwait(false);
            // Null when no document exists yet, which is SaveAsync's create case. More than one
            // match would throw from SingleOrDefault.
            return reports.Select(r => RandomSequence.Parse(r.Timestamp)).SingleOrDefault();
        }

        /// <summary>Creates the document when <paramref name="timestamp"/> is null, otherwise updates the one with that timestamp; returns its new timestamp.</summary>
        public async Task<RandomSequence> SaveAsync(IDatabaseTransaction transaction, RandomSequence timestamp, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // In the update case the sent timestamp is the one the caller read, and it is what the
            // update is checked against.
            var report = new TReportDto { ReportName = _publicReportName, Timestamp = timestamp?.Format() };
            var savedReport = timestamp == null
                ? await _documentDatabase.CreateAsync(transaction, report, cancellationToken).ConfigureAwait(false)
                : await _documentDatabase.UpdateAsync(transaction, report, cancellationToken).ConfigureAwait(false);
            return RandomSequence.Parse(savedReport.Timestamp);
        }

        public async Task DeleteAsync(IDatabaseTransaction transaction, RandomSequence timestamp, CancellationToken cancellationToken)
        {
            var deletedCount = await _documentDatabase.DeleteAsync<TReportDto>(transaction, DocumentQuery.All.WithIds(_publicReportName).WithTimestamp(timestamp.Format()), cancellationToken)
                .ConfigureAwait(false);
            // A count other than one means the document is gone or its timestamp changed since it
            // was read.
            if (deletedCount != 1)
            {
                throw new DBConcurrencyException($"Report '{_publicReportName}' not deleted.");
            }
        }
    }

    public class ReportDocumentDto
    {
        public string ReportName { get; set; }
        public string Timestamp { get; set; }
    }
}
