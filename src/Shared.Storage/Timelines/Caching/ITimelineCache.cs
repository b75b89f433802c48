/*
 * Read access to cached timelines, as a snapshot array or by key.
 */
namespace Shared.Storage.Timelines.Caching
{
    public interface ITimelineCache
    {
        Timeline[] Timelines { get; }
        Timeline Get(string timelineKey);
    }
}
