using Shared.Storage.Timelines.ChangeLogs;

namespace Shared.Storage.Databases.Sql.Timelines
{
    /// <summary>A change log with the number of changes per content block of its tables.</summary>
    public class SqlChangeLog
    {
        public ChangeLog ChangeLog { get; }
        /// <summary>
        /// Changes per content block. A stored log keeps its own size, and only new logs take the
        /// configured default.
        /// </summary>
        public int ContentSize { get; }

        public SqlChangeLog(ChangeLog changeLog, int contentSize)
        {
            ChangeLog = changeLog;
            ContentSize = contentSize;
        }
    }
}
