/*
 * Lets a component turn its cache on or off asynchronously.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage
{
    public interface ICacheThingsAsync
    {
        Task EnableCacheAsync(bool enabled, CancellationToken cancellationToken);
    }
}
