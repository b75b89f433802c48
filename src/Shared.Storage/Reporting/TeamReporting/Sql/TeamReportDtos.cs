/*
 * Holds a team report's document id and its formatted timestamp.
 */
namespace Shared.Storage.Reporting.TeamReporting.Sql
{
	public class TeamReportDto
	{
		public string ReportName { get; set; }
		public string Timestamp { get; set; }
	}
}
