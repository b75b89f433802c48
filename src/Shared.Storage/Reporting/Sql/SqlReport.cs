namespace Shared.Storage.Reporting.Sql
{
    /// <summary>A report with the id its rows are stored under.</summary>
    public class SqlReport
    {
        /// <summary>
        /// Taken from the report id sequence; entity rows are keyed by it.
        /// </summary>
        public int ReportId { get; }
        public Report Report { get; }

        public SqlReport(int reportId, Report report)
        {
            ReportId = reportId;
            Report = report;
        }
    }
}
