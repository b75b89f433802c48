using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Npgsql;
using NpgsqlTypes;
using Oblatix.ManicTime.Shared.Database;

namespace Shared.Storage.Databases.Sql
{
	/// <summary>Runs SQL on one pooled PostgreSQL connection, inside a transaction when one is given.</summary>
	public abstract class PostgreSqlQueryable : IDatabaseQueryable, IDisposable
	{
		private readonly DbConnectionPool _connectionPool;
		protected readonly NpgsqlConnection Connection;
		protected readonly NpgsqlTransaction Transaction;

		protected PostgreSqlQueryable(ISqlDatabase database, DbConnectionPool connectionPool, NpgsqlConnection connection, NpgsqlTransaction transaction)
		{
			Database = database;
			_connectionPool = connectionPool;
			Connection = connection;
			Transaction = transaction;
		}

		public ISqlDatabase Database { get; }

		public IEnumerable<object[]> EnumerateValues(string sql, params DbQueryParameter[] parameters)
		{
			using var command = CreateCommand(sql, parameters);
			using var reader = command.ExecuteReader();
			while (reader.Read())
				yield return ReadRow(reader);
		}

		public Task<object> ExecuteScalarAsync(string sql, CancellationToken cancellationToken) =>
			ExecuteScalarAsync(sql, new DbQueryParameter[0], cancellationToken);

		public async Task<object> ExecuteScalarAsync(string sql, DbQueryParameter[] parameters, CancellationToken cancellationToken)
		{
			await using var command = CreateCommand(sql, parameters);
			var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
			return value is DBNull ? null : value;
		}

		public Task<int> ExecuteNonQueryAsync(string sql, CancellationToken cancellationToken) =>
			ExecuteNonQueryAsync(sql, new DbQueryParameter[0], cancellationToken);

		public async Task<int> ExecuteNonQueryAsync(string sql, DbQueryParameter[] parameters, CancellationToken cancellationToken)
		{
			await using var command = CreateCommand(sql, parameters);
			return await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
		}

		public virtual void Dispose()
		{
			_connectionPool.ReturnConnection(Connection);
		}

		protected NpgsqlCommand CreateCommand(string sql, IEnumerable<DbQueryParameter> parameters)
		{
			var command = new NpgsqlCommand(sql, Connection, Transaction);
			command.Parameters.AddRange(parameters.Select(p => CreateParameter(p.Name, p.Value, p.DbType)).ToArray());
			return command;
		}

		protected static object[] ReadRow(NpgsqlDataReader reader)
		{
			var row = new object[reader.FieldCount];
			reader.GetValues(row);
			for (int i = 0; i < row.Length; i++)
				if (row[i] is DBNull)
					row[i] = null;
			return row;
		}

		// DateTime values go to "timestamp without time zone" columns, whatever their kind.
		protected static NpgsqlParameter CreateParameter(string name, object value, DbType? dbType)
		{
			var parameter = new NpgsqlParameter { ParameterName = name, Value = value ?? DBNull.Value };
			if (dbType == DbType.DateTime)
			{
				parameter.NpgsqlDbType = NpgsqlDbType.Timestamp;
				if (value is DateTime dateTime)
					parameter.Value = DateTime.SpecifyKind(dateTime, DateTimeKind.Unspecified);
			}
			else if (dbType != null)
				parameter.DbType = dbType.Value;
			return parameter;
		}
	}

	public class PostgreSqlConnection : PostgreSqlQueryable, IDatabaseConnection
	{
		public PostgreSqlConnection(ISqlDatabase database, DbConnectionPool connectionPool, NpgsqlConnection connection)
			: base(database, connectionPool, connection, null)
		{
		}

		public Task ExecuteScriptAsync(string sql, CancellationToken cancellationToken) =>
			ExecuteNonQueryAsync(sql, cancellationToken);

		public async Task EnumerateValuesAsync(string sql, DbQueryParameter[] parameters, int batchSize,
			Func<IReadOnlyList<object[]>, CancellationToken, Task> onBatch, CancellationToken cancellationToken)
		{
			await using var command = CreateCommand(sql, parameters);
			await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
			var batch = new List<object[]>();
			while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
			{
				batch.Add(ReadRow(reader));
				if (batch.Count < batchSize)
					continue;
				await onBatch(batch, cancellationToken).ConfigureAwait(false);
				batch = new List<object[]>();
			}
			if (batch.Count > 0)
				await onBatch(batch, cancellationToken).ConfigureAwait(false);
		}
	}

	public class PostgreSqlTransaction : PostgreSqlQueryable, IDatabaseTransaction
	{
		private readonly List<Action<Exception>> _afterCommit = new List<Action<Exception>>();
		private readonly List<Action> _afterSuccessfulCommit = new List<Action>();
		private bool _completed;

		public PostgreSqlTransaction(ISqlDatabase database, DbConnectionPool connectionPool, NpgsqlConnection connection, NpgsqlTransaction transaction)
			: base(database, connectionPool, connection, transaction)
		{
		}

		public void Commit()
		{
			try
			{
				Transaction.Commit();
			}
			catch (Exception e)
			{
				Complete(e);
				throw;
			}
			Complete(null);
			_afterSuccessfulCommit.ForEach(action => action());
		}

		public void Rollback()
		{
			Transaction.Rollback();
			Complete(new InvalidOperationException("Transaction rolled back."));
		}

		public async Task InsertRowsAsync(DbTable table, DbRow[] rows, CancellationToken cancellationToken)
		{
			await using var batch = new NpgsqlBatch(Connection, Transaction);
			foreach (var row in rows)
			{
				var values = row.Select((entry, i) => (
					Column: entry.Key == null ? table.Columns[i] : table.Columns.Single(c => string.Equals(c.Name, entry.Key, StringComparison.OrdinalIgnoreCase)),
					entry.Value)).ToArray();
				var command = new NpgsqlBatchCommand(
					$"insert into {table.Name} ({string.Join(", ", values.Select(v => v.Column.Name))}) " +
					$"values ({string.Join(", ", values.Select((v, i) => "@p" + i))})");
				for (int i = 0; i < values.Length; i++)
					command.Parameters.Add(CreateParameter("p" + i, values[i].Value, values[i].Column.DbType));
				batch.BatchCommands.Add(command);
			}
			if (batch.BatchCommands.Count > 0)
				await batch.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
		}

		public async Task<int> ExecuteNonQueryAsync(DbQuery[] queries, CancellationToken cancellationToken)
		{
			if (queries.Length == 0)
				return 0;
			await using var batch = new NpgsqlBatch(Connection, Transaction);
			foreach (var query in queries)
			{
				var command = new NpgsqlBatchCommand(query.Sql);
				command.Parameters.AddRange(query.Parameters.Select(p => CreateParameter(p.Name, p.Value, p.DbType)).ToArray());
				batch.BatchCommands.Add(command);
			}
			return await batch.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
		}

		public void ExecuteAfterCommit(Action<Exception> action) => _afterCommit.Add(action);

		public void ExecuteAfterSuccessfulCommit(Action action) => _afterSuccessfulCommit.Add(action);

		public override void Dispose()
		{
			Transaction.Dispose();
			base.Dispose();
			Complete(new InvalidOperationException("Transaction not committed."));
		}

		private void Complete(Exception exception)
		{
			if (_completed)
				return;
			_completed = true;
			_afterCommit.ForEach(action => action(exception));
		}
	}
}
