/*
 * Report document type for the environment report, adding nothing to its base.
 */
using Shared.Storage.Reporting.Sql;

namespace Shared.Storage.Reporting.EnvironmentReporting.Sql
{
    public class EnvironmentReportDto : ReportDocumentDto
    {
    }
}
