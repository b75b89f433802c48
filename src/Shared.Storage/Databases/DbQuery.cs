namespace Shared.Storage.Databases
{
	public class DbQuery
	{
		public string Sql { get; }
		public DbQueryParameter[] Parameters { get; }

		public DbQuery(string sql, params DbQueryParameter[] parameters)
		{
			Sql = sql;
			Parameters = parameters;
		}

		public static DbQuery Create(string sql, DbQueryParameter[] parameters) => new DbQuery(sql, parameters);
	}
}
