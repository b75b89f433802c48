/*
 * Immutable pair of activity time table rows: the ones to insert and the ones to delete.
 */
namespace Shared.Storage.Reporting.ActivityReport
{
    public class ActivityTimeTableDeltas
    {
        public ActivityTimeTableEntry[] Inserts { get; }
        public ActivityTimeTableEntry[] Deletions { get; }

        public ActivityTimeTableDeltas(ActivityTimeTableEntry[] inserts, ActivityTimeTableEntry[] deletions)
        {
            Inserts = inserts;
            Deletions = deletions;
        }
    }
}
