/*
 * Wraps an Npgsql data source and counts the connections handed out and not yet returned, so a
 * caller can pause the pool and wait until every connection is back. Two completion sources carry
 * the state: _resumed is the gate OpenConnectionAsync waits on, and _idle completes when the count
 * reaches zero during a pause. Each connection from OpenConnectionAsync must go back through
 * ReturnConnection exactly once, or the count is wrong.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Npgsql;
using Shared.Storage.DocumentDb.Sql;

namespace Oblatix.ManicTime.Shared.Database
{
    /// <summary>
    /// The PostgreSQL connections of one connection info. While paused it hands out no connection
    /// until resumed; once closed it hands out none.
    /// </summary>
    public class DbConnectionPool : IDisposable
    {
        private readonly NpgsqlDataSource _dataSource;
        private readonly object _syncRoot = new object();
        /// <summary>
        /// Starts completed, so a new pool is open.
        /// </summary>
        private TaskCompletionSource _resumed = CompletedSource();
        private TaskCompletionSource _idle;
        private int _openConnections;
        private bool _isClosed;

        public DbConnectionPool(SqlConnectionInfo connectionInfo)
        {
            var builder = new NpgsqlConnectionStringBuilder(connectionInfo.ConnectionString);
            if (connectionInfo.Password != null)
                builder.Password = connectionInfo.Password;
            var poolInfo = connectionInfo.ConnectionPoolInfo;
            if (poolInfo?.MaxConnections != null)
                builder.MaxPoolSize = poolInfo.MaxConnections.Value;
            if (poolInfo?.MaxConnectionIdleTime != null)
                builder.ConnectionIdleLifetime = (int)poolInfo.MaxConnectionIdleTime.Value.TotalSeconds;
            if (poolInfo?.MaxConnectionAge != null)
                builder.ConnectionLifetime = (int)poolInfo.MaxConnectionAge.Value.TotalSeconds;
            _dataSource = NpgsqlDataSource.Create(builder);
        }

        public async Task<NpgsqlConnection> OpenConnectionAsync(CancellationToken cancellationToken)
        {
            // Loops because the pool can be paused again or closed between the gate opening and
            // this caller retaking the lock.
            while (true)
            {
                Task resumed;
                lock (_syncRoot)
                {
                    if (_isClosed)
                        throw new InvalidOperationException("Connection pool is closed.");
                    if (_resumed.Task.IsCompleted)
                    {
                        // Counted before the real open, so a pause also waits for opens still in
                        // progress; a failed open gives the count back below.
                        _openConnections++;
                        break;
                    }
                    resumed = _resumed.Task;
                }
                await resumed.WaitAsync(cancellationToken).ConfigureAwait(false);
            }
            try
            {
                return await _dataSource.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                Release();
                throw;
            }
        }

        public void ReturnConnection(NpgsqlConnection connection)
        {
            connection.Dispose();
            Release();
        }

        /// <summary>Stops handing out connections and waits until those handed out are returned.</summary>
        public Task PauseAsync(CancellationToken cancellationToken)
        {
            lock (_syncRoot)
            {
                // A new gate is made only while the current one is open, so repeated pauses share
                // one gate; asynchronous continuations keep Resume and Dispose from running
                // waiters inside the lock.
                if (_resumed.Task.IsCompleted)
                    _resumed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                // Concurrent pauses share one idle source, which is completed at once when nothing
                // is out; cancelling the returned wait does not undo the pause.
                _idle ??= _openConnections == 0 ? CompletedSource() : new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                return _idle.Task.WaitAsync(cancellationToken);
            }
        }

        public void Resume()
        {
            lock (_syncRoot)
            {
                // Cleared so the next pause builds a fresh idle source instead of reusing a
                // completed one.
                _idle = null;
                _resumed.TrySetResult();
            }
        }

        public async Task CloseAsync(CancellationToken cancellationToken)
        {
            await PauseAsync(cancellationToken).ConfigureAwait(false);
            Dispose();
        }

        public void Dispose()
        {
            lock (_syncRoot)
            {
                _isClosed = true;
                // Opening the gate wakes paused callers, who then find the pool closed and throw.
                _resumed.TrySetResult();
            }
            _dataSource.Dispose();
        }

        private void Release()
        {
            lock (_syncRoot)
            {
                if (--_openConnections == 0)
                    _idle?.TrySetResult();
            }
        }

        private static TaskCompletionSource CompletedSource()
        {
            var source = new TaskCompletionSource();
            source.SetResult();
            return source;
        }
    }
}
