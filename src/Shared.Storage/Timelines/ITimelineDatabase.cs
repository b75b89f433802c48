using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Timelines
{
    public interface ITimelineDatabase
    {
        Task<string[]> GetChangeLogKeysAsync(CancellationToken cancellationToken);
    }
}
