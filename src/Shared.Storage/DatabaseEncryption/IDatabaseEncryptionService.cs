/*
 * The contract for encrypting either database, chosen by flags, while switching from an old
 * password to a new one, and for checking whether a password is valid.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.DatabaseEncryption
{
    public interface IDatabaseEncryptionService
    {
        Task EncryptAsync(string newPassword, string oldPassword, bool encryptCoreDatabase, bool encryptReportsDatabase, CancellationToken cancellationToken);
        Task<bool> CheckPasswordAsync(string password, CancellationToken cancellationToken);
    }
}
