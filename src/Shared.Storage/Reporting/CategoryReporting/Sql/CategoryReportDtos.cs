/*
 * Report document type for the category report, adding nothing to its base.
 */
using Shared.Storage.Reporting.Sql;

namespace Shared.Storage.Reporting.CategoryReporting.Sql
{
    public class CategoryReportDto : ReportDocumentDto
    {
    }
}
