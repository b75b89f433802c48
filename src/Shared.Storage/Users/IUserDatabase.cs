/*
 * Looks up the server users that match a UserDatabaseQuery.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Users
{
    public interface IUserDatabase
    {
        Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken);
    }
}
