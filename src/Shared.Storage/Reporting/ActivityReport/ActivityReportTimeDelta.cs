using Oblatix.ManicTime.Shared;

namespace Shared.Storage.Reporting.ActivityReport
{
    /// <summary>Seconds added to (or, when negative, taken from) one group's or group list's time in one hour.</summary>
    public class ActivityReportTimeDelta
    {
        public int EntityId { get; set; }
        public ActivityReportCommonKey CommonKey { get; set; }
        public Hour Hour { get; set; }
        public int DeltaSeconds { get; set; }
    }
}
