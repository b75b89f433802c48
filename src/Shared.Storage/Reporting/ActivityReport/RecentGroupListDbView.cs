/*
 * Immutable view row: one group list of a report with its key, name and a count, as read from the
 * database.
 */
namespace Shared.Storage.Reporting.ActivityReport
{
    public class RecentGroupListDbView
    {
        public int ReportId { get; }
        public int GroupListId { get; }
        public string Key { get; }
        public string Name { get; }
        public int Count { get; }

        public RecentGroupListDbView(int reportId, int groupListId, string key, string name, int count)
        {
            ReportId = reportId;
            GroupListId = groupListId;
            Key = key;
            Name = name;
            Count = count;
        }
    }
}
