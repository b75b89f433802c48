using System;
using Shared.Storage.DocumentDb.Sql;

namespace Shared.Storage.Databases.Sql
{
	public interface ISqlDatabaseProvider
	{
		ISqlDatabase GetDatabase(SqlConnectionInfo connectionInfo);
		string GetServerInfoSql();
		SqlDatabaseExceptionType GetExceptionType(Exception exception);
	}
}
