/*
 * Immutable holder for optional connection pool limits read from settings, where each limit is
 * null when not configured.
 */
namespace Shared.Storage.Databases.Sql
{
	public class ConnectionPoolSettingsDto
	{
		public int? MinConnections { get; }

		public int? MaxConnections { get; }

		/// <summary>
		/// GetConnectionInfo treats idle time and age as seconds and passes them to
		/// TimeSpan.FromSeconds.
		/// </summary>
		public int? MaxConnectionIdleTime { get; }

		public int? MaxConnectionAge { get; }

		public ConnectionPoolSettingsDto(
			int? minConnections,
			int? maxConnections, int? maxConnectionIdleTime,
			int? maxConnectionAge
		)
		{
			MinConnections = minConnections;
			MaxConnections = maxConnections;
			MaxConnectionIdleTime = maxConnectionIdleTime;
			MaxConnectionAge = maxConnectionAge;
		}
	}
}
