namespace Shared.Storage.Timelines.Caching
{
    /// <summary>A timeline was saved or deleted; a null key stands for any timeline.</summary>
    public class TimelineCacheUpdated
    {
        public string TimelineKey { get; }

        public TimelineCacheUpdated(string timelineKey)
        {
            TimelineKey = timelineKey;
        }
    }
}
