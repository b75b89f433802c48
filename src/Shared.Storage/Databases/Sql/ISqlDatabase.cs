using System;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Databases.Sql
{
	public interface ISqlDatabase
	{
		Task<IDatabaseConnection> OpenConnectionAsync(CancellationToken cancellationToken);
		Task<IDatabaseTransaction> StartTransactionAsync(CancellationToken cancellationToken);
		Task<IDisposable> LockForLongRunningQueryAsync(TimeSpan timeout, CancellationToken cancellationToken);
	}
}
