using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Databases;

namespace Shared.Storage.Sequences
{
    public interface ISqlSequence
    {
        /// <summary>Reserves <paramref name="count"/> values and returns the first.</summary>
        Task<int> GetNextValueAsync(IDatabaseTransaction transaction, string name, int count, bool flag, CancellationToken cancellationToken);

        /// <summary>The last value handed out, null when the sequence does not exist.</summary>
        Task<int?> GetCurrentValueAsync(IDatabaseQueryable queryable, string name, CancellationToken cancellationToken);

        Task SetCurrentValueAsync(IDatabaseTransaction transaction, string name, int value, bool flag, CancellationToken cancellationToken);

        Task DeleteAsync(IDatabaseTransaction transaction, string name, CancellationToken cancellationToken);
    }
}
