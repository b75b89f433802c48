namespace Shared.Storage.Reporting
{
    public static class ReportNames
    {
        /// <summary>The name a report is known by outside the report tables: its timeline subscriptions and its documents.</summary>
        public static string GetPublicName(string reportName)
        {
            return reportName + "Report";
        }
    }
}
