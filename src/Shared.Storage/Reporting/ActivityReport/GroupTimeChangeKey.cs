using Oblatix.ManicTime.Shared;

namespace Shared.Storage.Reporting.ActivityReport
{
    /// <summary>One group's (or group list's) time in one hour.</summary>
    public record GroupTimeChangeKey(int EntityId, Hour Hour);
}
