/*
 * Storage operations the category report updater relies on: read the report timestamp and rows,
 * delete the report, and apply a CategoryReportUpdate, which returns the new timestamp. The
 * updater treats a null timestamp as no report.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Reporting.CategoryReporting
{
    public interface ICategoryReportDatabase
    {
        Task<RandomSequence> GetReportTimestampAsync(CancellationToken cancellationToken);
        Task<RandomSequence> UpdateReportAsync(CategoryReportUpdate update, CancellationToken cancellationToken);
        Task DeleteReportAsync(RandomSequence timestamp, CancellationToken cancellationToken);
        Task<ReportCategory[]> GetCategoriesAsync(CancellationToken cancellationToken);
        Task<ReportCategoryGroup[]> GetCategoryGroupsAsync(CancellationToken cancellationToken);
    }
}
