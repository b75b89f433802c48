/*
 * Holds one ranked row: an id, display name and summed hours.
 */
namespace Shared.Storage.Reporting.ReportQueries.TopGroupUsers
{
    public class TopGroupUserViewModel
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public double TotalHours { get; set; }
    }
}
