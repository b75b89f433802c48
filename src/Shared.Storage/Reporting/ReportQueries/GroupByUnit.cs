namespace Shared.Storage.Reporting.ReportQueries
{
    /// <summary>What report results are grouped by; General and All stand for everything together.</summary>
    public enum GroupByUnit
    {
        General,
        Teams,
        Sources,
        Users,
        All
    }
}
