/*
 * The changes one user report update applies: users to insert, users to rewrite and user ids to
 * delete, with the report timestamp they are based on (null for a report not stored yet).
 */
namespace Shared.Storage.Reporting.UserReporting
{
    public class UserReportUpdate
    {
        public RandomSequence Timestamp { get; }
        public ReportUser[] CreateUsers { get; }
        public ReportUser[] UpdateUsers { get; }
        public int[] DeleteUsers { get; }

        public UserReportUpdate(RandomSequence timestamp, ReportUser[] createUsers, ReportUser[] updateUsers, int[] deleteUsers)
        {
            Timestamp = timestamp;
            CreateUsers = createUsers;
            UpdateUsers = updateUsers;
            DeleteUsers = deleteUsers;
        }
    }
}
