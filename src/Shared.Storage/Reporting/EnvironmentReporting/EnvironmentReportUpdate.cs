/*
 * Carries one change set for the environment report: the report timestamp it was built from, the
 * full rows to insert and to rewrite, and the ids of the rows to delete.
 */
namespace Shared.Storage.Reporting.EnvironmentReporting
{
    public class EnvironmentReportUpdate
    {
        /// <summary>
        /// Handed to the report document's save, which returns the timestamp that follows it.
        /// </summary>
        public RandomSequence Timestamp { get; }
        public ReportEnvironment[] CreateEnvironments { get; }
        public ReportEnvironment[] UpdateEnvironments { get; }
        public string[] DeleteEnvironments { get; }

        public EnvironmentReportUpdate(RandomSequence timestamp, ReportEnvironment[] createEnvironments, ReportEnvironment[] updateEnvironments, string[] deleteEnvironments)
        {
            Timestamp = timestamp;
            CreateEnvironments = createEnvironments;
            UpdateEnvironments = updateEnvironments;
            DeleteEnvironments = deleteEnvironments;
        }
    }
}
