namespace Shared.Storage.Reporting.CategoryReporting.Sql
{
    public class CategoryReportDto
    {
        public string ReportName { get; set; }
        public string Timestamp { get; set; }
    }
}
