/*
 * Classifies a SQL database error as a constraint violation or unknown.
 */
namespace Shared.Storage.Databases.Sql
{
	public enum SqlDatabaseExceptionType
	{
		Unknown,
		Constraint
	}
}
