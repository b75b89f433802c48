/*
 * Lets a component turn its cache on or off.
 */
namespace Shared.Storage
{
    public interface ICacheThings
    {
        void EnableCache(bool enabled);
    }
}
