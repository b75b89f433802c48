namespace Shared.Storage.Reporting.EnvironmentReporting.Sql
{
    public class EnvironmentReportDto
    {
        public string ReportName { get; set; }
        public string Timestamp { get; set; }
    }
}
