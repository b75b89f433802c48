using System;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Databases
{
	public interface IDatabaseTransaction : IDatabaseQueryable, IDisposable
	{
		void Commit();
		void Rollback();

		Task InsertRowsAsync(DbTable table, DbRow[] rows, CancellationToken cancellationToken);
		Task<int> ExecuteNonQueryAsync(DbQuery[] queries, CancellationToken cancellationToken);

		/// <summary>Runs after the transaction ends: with null when it was committed, else with the reason it was not.</summary>
		void ExecuteAfterCommit(Action<Exception> action);
		void ExecuteAfterSuccessfulCommit(Action action);
	}
}
