namespace Shared.Storage.Reporting.CommonQueries
{
    /// <summary>A timeline a report query reads, with the device it records and its owner.</summary>
    public class CommonReportTimeline
    {
        public string TimelinePublishKey { get; }
        public string TimelineKey { get; }
        public string DeviceName { get; }
        public CommonReportUser Owner { get; }

        public CommonReportTimeline(string timelinePublishKey, string timelineKey, string deviceName, CommonReportUser owner)
        {
            TimelinePublishKey = timelinePublishKey;
            TimelineKey = timelineKey;
            DeviceName = deviceName;
            Owner = owner;
        }
    }
}
