using System;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Reporting.ActivityReport
{
    public interface IActivityReportDatabase
    {
        IEntityReportDatabase EntityReportDatabase { get; }
        EnvironmentReporting.IEnvironmentReportDatabase EnvironmentReportDatabase { get; }
        UserReporting.IUserReportDatabase UserReportDatabase { get; }
        TeamReporting.ITeamReportDatabase TeamReportDatabase { get; }
        CategoryReporting.ICategoryReportDatabase CategoryReportDatabase { get; }
        Task<Report> DeleteBeforeMinTimeAsync(Report report, DateTime? minTime, CancellationToken cancellationToken);
        Task<Report> UpdateAsync(ActivityReportUpdate update, CancellationToken cancellationToken);
        Task CollectGarbageAsync(ReportGroupType[] reportGroupTypes, CancellationToken cancellationToken);
    }
}
