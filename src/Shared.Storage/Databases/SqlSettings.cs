/*
 * Exposes one shared parameter batch size.
 */
namespace Shared.Storage.Databases
{
	public static class SqlSettings
	{
		/// <summary>
		/// Declared static readonly rather than const, so callers read it at run time.
		/// </summary>
		public static readonly int ParameterBatchSize = 50;
	}
}
