namespace Shared.Storage.Databases.Sql
{
	public class ConnectionPoolSettingsDto
	{
		public int? MaxConnections { get; }

		public int? MaxConnectionIdleTime { get; }

		public int? MaxConnectionAge { get; }

		public ConnectionPoolSettingsDto(
			int? minConnections,
			int? maxConnections, int? maxConnectionIdleTime,
			int? maxConnectionAge
		)
		{
			MaxConnections = maxConnections;
			MaxConnectionIdleTime = maxConnectionIdleTime;
			MaxConnectionAge = maxConnectionAge;
		}
	}
}
