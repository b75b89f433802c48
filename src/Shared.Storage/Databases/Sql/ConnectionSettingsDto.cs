/*
 * Immutable settings record that pairs a connection string with optional pool settings;
 * GetConnectionInfo reads it from app settings, and a null pool means no pool info.
 */
namespace Shared.Storage.Databases.Sql
{
	public class ConnectionSettingsDto
	{
		public string ConnectionString { get; }

		public ConnectionPoolSettingsDto ConnectionPool { get; }

		public ConnectionSettingsDto(
			string connectionString, ConnectionPoolSettingsDto connectionPool
		)
		{
			ConnectionString = connectionString;
			ConnectionPool = connectionPool;
		}
	}
}
