using System.Data;

namespace Shared.Storage.Databases
{
	public class DbQueryParameter
	{
		public string Name { get; }
		public object Value { get; }
		public DbType? DbType { get; }

		private DbQueryParameter(string name, object value, DbType? dbType)
		{
			Name = name;
			Value = value;
			DbType = dbType;
		}

		public static DbQueryParameter Create<T>(string name, T value) =>
			new DbQueryParameter(name, value, DbTypeMap.GetDbType(typeof(T)));
	}
}
