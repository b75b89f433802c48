/*
 * The contract for backing up the core and report databases to separate paths, with a temporary
 * directory, an overwrite flag and a password.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.DatabaseBackup
{
    public interface IDatabaseBackupService
    {
        Task BackupAsync(string coreDatabaseBackupPath, string reportDatabaseBackupPath, string tempDir, bool overwriteOld, string password, CancellationToken cancellationToken);
    }
}
