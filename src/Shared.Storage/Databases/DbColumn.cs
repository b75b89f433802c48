using System.Data;

namespace Shared.Storage.Databases
{
	public class DbColumn
	{
		public string Name { get; }
		public DbType? DbType { get; }

		private DbColumn(string name, DbType? dbType)
		{
			Name = name;
			DbType = dbType;
		}

		public static DbColumn Create<T>(string name) => new DbColumn(name, DbTypeMap.GetDbType(typeof(T)));
	}
}
