/*
 * Holds a timeline owner's numeric user id and display name; report queries tell owners apart by
 * the id alone.
 */
namespace Shared.Storage.Reporting.CommonQueries
{
    public class CommonReportUser
    {
        public int UserId { get; }
        public string DisplayName { get; }

        public CommonReportUser(int userId, string displayName)
        {
            UserId = userId;
            DisplayName = displayName;
        }
    }
}
