namespace Shared.Storage.Reporting.CommonQueries
{
    /// <summary>A device a user records timelines on, as the reports group by it.</summary>
    public static class TimelineDevice
    {
        public static string CreateId(string deviceName, int userId)
        {
            return userId + "/" + deviceName;
        }

        public static string CreateName(string deviceName, string ownerDisplayName)
        {
            return ownerDisplayName + " (" + deviceName + ")";
        }
    }
}
