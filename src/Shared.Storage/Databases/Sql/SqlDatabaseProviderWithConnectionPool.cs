/*
 * Hands out database objects backed by one shared connection pool per pool key. Pools are created
 * lazily by one supplied factory, and each database is wrapped around a pool by a second factory.
 * A single lock guards the pool dictionary together with the closed and disposed flags, so
 * creation, pause, resume, close and dispose never interleave. After close or dispose, GetDatabase
 * throws while pause, resume and close do nothing, because Dispose also sets the closed flag.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Database;
using Oblatix.ManicTime.Shared.Helpers;
using Shared.Storage.DocumentDb;
using Shared.Storage.DocumentDb.Sql;

namespace Shared.Storage.Databases.Sql
{
	public class SqlDatabaseProviderWithConnectionPool<TDatabase>: IDisposable
		where TDatabase: ISqlDatabase
	{
		public SqlDatabaseProviderWithConnectionPool(
			Func<SqlConnectionInfo,
				     DbConnectionPool
			     > createConnectionPoolFromConnectionInfo,
			Func<DbConnectionPool, TDatabase
			     > createDatabaseFromConnectionPool
		)
		{
			_createConnectionPoolFromConnectionInfo =
				createConnectionPoolFromConnectionInfo;
			_createDatabaseFromConnectionPool = createDatabaseFromConnectionPool;
		}

		public TDatabase GetDatabase(SqlConnectionInfo connectionInfo)
		{
			DbConnectionPool connectionPool;

			lock (_syncRoot)
			{
				if (_isDisposed)
					throw new ObjectDisposedException("", "Database factory has been disposed");

				if (_isClosed)
					throw new InvalidOperationException("Connection pools are closed.");

				// GetOrAdd runs inside the lock, so two callers with the same ConnectionPoolKey
				// cannot both build a pool. The database wrapper is created after the lock is
				// released.
				connectionPool = _connectionPools.GetOrAdd(
					connectionInfo.ConnectionPoolKey,
					(_) => _createConnectionPoolFromConnectionInfo(connectionInfo)
				);
			}

			return _createDatabaseFromConnectionPool(connectionPool);
		}

		public Task PauseConnectionPoolAsync(CancellationToken cancellationToken)
		{
			lock (_syncRoot)
			{
				if (_isClosed)
					return Task.CompletedTask;

				// The pool list is snapshotted with ToArray, and every PauseAsync call starts
				// while the lock is held; the caller awaits the combined task outside the lock.
				return Task.WhenAll(
					_connectionPools.Values.ToArray().Select(
						cp => cp.PauseAsync(cancellationToken)
					)
				);
			}
		}

		public void ResumeConnectionPool()
		{
			lock (_syncRoot)
			{
				if (_isClosed)
					return;

				_connectionPools.Values.ToArray().Each(cp => cp.Resume());
			}
		}

		public Task CloseConnectionPoolAsync(CancellationToken cancellationToken)
		{
			lock (_syncRoot)
			{
				if (_isClosed)
					return Task.CompletedTask;

				// The flag is set before the pools close, so a GetDatabase call arriving meanwhile
				// throws instead of returning a closing pool.
				_isClosed = true;

				return Task.WhenAll(
					_connectionPools.Values.ToArray().Select(
						cp => cp.CloseAsync(cancellationToken)
					)
				);
			}
		}

		public void Dispose()
		{
			lock (_syncRoot)
			{
				if (_isDisposed)
					return;

				_isClosed = true;
				// Pools are disposed directly, without a prior CloseConnectionPoolAsync; _isClosed
				// is set first so any later call sees a closed provider.
				_connectionPools.Values.Each(cp => cp.Dispose());
				_isDisposed = true;
			}
		}

		private readonly
			ConcurrentDictionary<string, DbConnectionPool>
			_connectionPools =
				new ConcurrentDictionary<string, DbConnectionPool>();

		private readonly Func<SqlConnectionInfo, DbConnectionPool>
			_createConnectionPoolFromConnectionInfo;

		private readonly Func<DbConnectionPool, TDatabase> _createDatabaseFromConnectionPool;

		private readonly object _syncRoot = new object();

		private bool _isClosed;
		private bool _isDisposed;
	}
}
