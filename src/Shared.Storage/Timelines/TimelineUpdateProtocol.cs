/*
 * Names the two ways a timeline takes updates: activities or changes.
 */
namespace Shared.Storage.Timelines
{
    public enum TimelineUpdateProtocol
    {
        Activities,
        Changes
    }
}
