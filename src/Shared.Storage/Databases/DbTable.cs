namespace Shared.Storage.Databases
{
	public class DbTable
	{
		public string Name { get; }
		public DbColumn[] Columns { get; }

		private DbTable(string name, DbColumn[] columns)
		{
			Name = name;
			Columns = columns;
		}

		public static DbTable Create(string name, DbColumn[] columns) => new DbTable(name, columns);
	}
}
