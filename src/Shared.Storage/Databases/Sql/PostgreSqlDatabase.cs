using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Database;

namespace Shared.Storage.Databases.Sql
{
	public class PostgreSqlDatabase : ISqlDatabase
	{
		private readonly DbConnectionPool _connectionPool;

		public PostgreSqlDatabase(DbConnectionPool connectionPool)
		{
			_connectionPool = connectionPool;
		}

		public async Task<IDatabaseConnection> OpenConnectionAsync(CancellationToken cancellationToken)
		{
			return new PostgreSqlConnection(this, _connectionPool, await _connectionPool.OpenConnectionAsync(cancellationToken).ConfigureAwait(false));
		}

		public async Task<IDatabaseTransaction> StartTransactionAsync(CancellationToken cancellationToken)
		{
			var connection = await _connectionPool.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
			try
			{
				return new PostgreSqlTransaction(this, _connectionPool, connection,
					await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false));
			}
			catch
			{
				_connectionPool.ReturnConnection(connection);
				throw;
			}
		}

		// Readers do not block writers in PostgreSQL, so a long running query needs no lock.
		public Task<IDisposable> LockForLongRunningQueryAsync(TimeSpan timeout, CancellationToken cancellationToken) =>
			Task.FromResult<IDisposable>(new Disposable(() => { }));
	}
}
