using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Databases
{
	public interface IDatabaseConnection : IDatabaseQueryable, IDisposable
	{
		Task ExecuteScriptAsync(string sql, CancellationToken cancellationToken);

		Task EnumerateValuesAsync(string sql, DbQueryParameter[] parameters, int batchSize,
			Func<IReadOnlyList<object[]>, CancellationToken, Task> onBatch, CancellationToken cancellationToken);
	}
}
