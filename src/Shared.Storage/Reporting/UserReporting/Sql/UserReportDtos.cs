/*
 * The report document type of the user report, adding nothing to its base.
 */
using Shared.Storage.Reporting.Sql;

namespace Shared.Storage.Reporting.UserReporting.Sql
{
    public class UserReportDto : ReportDocumentDto
    {
    }
}
