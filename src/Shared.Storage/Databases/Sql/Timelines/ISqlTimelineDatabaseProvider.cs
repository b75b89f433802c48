using System.Collections.Generic;
using Shared.Storage.DocumentDb.Sql;

namespace Shared.Storage.Databases.Sql.Timelines
{
	/// <summary>
	/// The SQL of the per change log tables of SqlTimelineDatabase: one change table, one content table and,
	/// for the public change log of an Activities timeline, one entity source map table per change log key.
	/// Parameter names are given without "@"; the SQL refers to them as "@Name".
	/// </summary>
	public interface ISqlTimelineDatabaseProvider
	{
		/// <summary>
		/// The connection this SQL is run on; its dialect must match the SQL.
		/// </summary>
		SqlConnectionInfo ConnectionInfo { get; }

		/// <summary>
		/// Each name depends on the change log key alone, so the same key always finds its existing
		/// tables.
		/// </summary>
		string GetChangeLogChangeTableName(string changeLogKey);

		string GetChangeLogContentTableName(string changeLogKey);

		/// <summary>
		/// Only the public change log has a map table, so this takes that log's key.
		/// </summary>
		string GetEntitySourceMapTableName(string changeLogKey);

		/// <summary>Creates the change table (LastSequence, ContentId) unless it exists.</summary>
		string CreateChangeLogChangeTableSql(string changeLogKey);

		/// <summary>Creates the content table (ContentId, Content) unless it exists.</summary>
		string CreateChangeLogContentTableSql(string changeLogKey);

		/// <summary>Creates the entity source map table (EntityTypeId, EntitySourceId, EntityId, CurrentChangeSequence) and its index unless they exist.</summary>
		string CreateEntitySourceMapTableSql(string publicChangeLogKey);

		/// <summary>Drops the table; a missing table is no error.</summary>
		string DeleteTableSql(string tableName);

		/// <summary>Copies all rows of a table into an empty table made by the same create statement.</summary>
		string CopyTableDataSql(string sourceTableName, string targetTableName);

		/// <summary>Lists the names (r[0]) of all existing change, content and entity source map tables.</summary>
		string GetChangeLogTablesSql();

		/// <summary>Scalar boolean: the change table has rows.</summary>
		string ChangeRowsExistSql(string changeLogKey);

		/// <summary>Scalar boolean: the content table has rows.</summary>
		string ContentRowsExistSql(string changeLogKey);

		/// <summary>r[0] LastSequence, r[1] ContentId of the change rows with @FromLastSequence &lt;= LastSequence &lt;= @ToLastSequence.</summary>
		string GetChangeRowsSql(string changeLogKey);

		/// <summary>Inserts the change row (@LastSequence, @ContentId).</summary>
		string CreateChangeSql(string changeLogKey);

		/// <summary>Deletes the change rows whose LastSequence is one of the given parameters.</summary>
		string DeleteChangesSql(string changeLogKey, IEnumerable<string> lastSequenceParameterNames);

		/// <summary>
		/// Empties the change table but keeps the table.
		/// </summary>
		string DeleteAllChangesSql(string changeLogKey);

		/// <summary>The content table for inserts; columns ContentId (int), Content (byte[]) in this order.</summary>
		DbTable ContentTable(string changeLogKey);

		/// <summary>r[0] Content of the content row @ContentId.</summary>
		string GetContentSql(string changeLogKey);

		/// <summary>Deletes the content rows whose ContentId is one of the given parameters.</summary>
		string DeleteContentSql(string changeLogKey, IEnumerable<string> contentIdParameterNames);

		/// <summary>
		/// Empties the content table but keeps the table.
		/// </summary>
		string DeleteAllContentSql(string changeLogKey);

		/// <summary>The entity source map table for inserts; columns EntityTypeId (byte), EntitySourceId (string), EntityId (int), CurrentChangeSequence (int) in this order.</summary>
		DbTable EntitySourceMapTable(string publicChangeLogKey);

		/// <summary>Sets CurrentChangeSequence = @CurrentChangeSequence on the row (@EntityTypeId, @EntitySourceId).</summary>
		string UpdateEntitySourceMapEntrySql(string publicChangeLogKey);

		/// <summary>r[0] EntitySourceId, r[1] CurrentChangeSequence of the rows of @EntityTypeId whose EntitySourceId is one of the given parameters.</summary>
		string GetEntitySourceMapChangeIdsSql(string publicChangeLogKey, IEnumerable<string> entitySourceIdParameterNames);

		/// <summary>r[0] EntityId, r[1] EntitySourceId of the rows of @EntityTypeId whose EntityId is one of the given parameters.</summary>
		string GetEntitySourceMapSourceIdsSql(string changeLogKey, IEnumerable<string> entityIdParameterNames);
	}
}
