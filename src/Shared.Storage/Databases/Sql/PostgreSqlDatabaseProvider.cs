using System;
using Npgsql;
using Oblatix.ManicTime.Shared.Database;
using Shared.Storage.DocumentDb.Sql;

namespace Shared.Storage.Databases.Sql
{
	/// <summary>PostgreSQL: one connection pool per connection info, each opened as a <see cref="PostgreSqlDatabase"/>.</summary>
	public class PostgreSqlDatabaseProvider : SqlDatabaseProviderWithConnectionPool<PostgreSqlDatabase>, ISqlDatabaseProvider
	{
		public PostgreSqlDatabaseProvider()
			: base(connectionInfo => new DbConnectionPool(connectionInfo), connectionPool => new PostgreSqlDatabase(connectionPool))
		{
		}

		ISqlDatabase ISqlDatabaseProvider.GetDatabase(SqlConnectionInfo connectionInfo) => GetDatabase(connectionInfo);

		public string GetServerInfoSql() => "select version()";

		public SqlDatabaseExceptionType GetExceptionType(Exception exception) =>
			exception is PostgresException { SqlState: PostgresErrorCodes.UniqueViolation }
				? SqlDatabaseExceptionType.Constraint
				: SqlDatabaseExceptionType.Unknown;
	}
}
