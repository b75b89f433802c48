using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Databases.Sql;

namespace Shared.Storage.Databases
{
	public interface IDatabaseQueryable
	{
		ISqlDatabase Database { get; }

		IEnumerable<object[]> EnumerateValues(string sql, params DbQueryParameter[] parameters);

		Task<object> ExecuteScalarAsync(string sql, CancellationToken cancellationToken);
		Task<object> ExecuteScalarAsync(string sql, DbQueryParameter[] parameters, CancellationToken cancellationToken);

		Task<int> ExecuteNonQueryAsync(string sql, CancellationToken cancellationToken);
		Task<int> ExecuteNonQueryAsync(string sql, DbQueryParameter[] parameters, CancellationToken cancellationToken);
	}
}
