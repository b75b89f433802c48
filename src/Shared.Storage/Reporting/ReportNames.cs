namespace Shared.Storage.Reporting
{
    /// <summary>The name a report is known by outside the report tables: its timeline subscriptions and its documents.</summary>
    public static class ReportNames
    {
        /// <summary>The public name of the report a generator makes: ActivityReportGenerator makes the "Activity" report.</summary>
        public static string GetPublicName(IReportGenerator reportGenerator)
        {
            // Replace removes every occurrence of "ReportGenerator", not only a trailing one.
            return GetPublicName(reportGenerator.GetType().Name.Replace("ReportGenerator", ""));
        }

        public static string GetPublicName(string reportName)
        {
            return reportName + "Report";
        }
    }
}
