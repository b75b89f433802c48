/*
 * Builds the PostgreSQL statements behind ISqlTimelineDatabaseProvider as plain strings. Every
 * statement reaches its table through GetName, so the create, query and delete statements for one
 * change log key always name the same tables. Table names are written into the SQL text, while
 * values are passed as @-parameters. Lists of values become an IN list of parameter names chosen
 * by the caller. The class runs nothing itself; ConnectionInfo is only handed out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Shared.Storage.DocumentDb.Sql;

namespace Shared.Storage.Databases.Sql.Timelines
{
	/// <summary>
	/// PostgreSQL tables of the change logs, named by kind and change log key: "tl_change_", "tl_content_" or "tl_map_"
	/// (index of the map table: "tl_mapindex_") followed by the key itself when it is only [a-z0-9] and fits in 63 bytes,
	/// otherwise by the key lower-cased with every run of other characters turned into "_", cut to fit, then "_" and
	/// 12 hex digits of the SHA-256 of the key. A plain key never has "_" after the prefix and a hashed one always has,
	/// so two keys get the same name only if their hashes and their cut keys are equal.
	/// </summary>
	public class PostgreSqlTimelineDatabaseProvider : ISqlTimelineDatabaseProvider
	{
		/// <summary>
		/// PostgreSQL's identifier limit in bytes. Names built here are ASCII only, so characters
		/// equal bytes, and keeping within the limit stops the server from truncating them.
		/// </summary>
		private const int MaxIdentifierLength = 63;
		/// <summary>
		/// Twelve hex digits are the first six bytes of the SHA-256 digest.
		/// </summary>
		private const int HashLength = 12;
		private const string ChangeTablePrefix = "tl_change_";
		private const string ContentTablePrefix = "tl_content_";
		private const string EntitySourceMapTablePrefix = "tl_map_";
		private const string EntitySourceMapIndexPrefix = "tl_mapindex_";
		/// <summary>
		/// Only lower-case letters and digits count as plain. PostgreSQL folds unquoted identifiers
		/// to lower case, so a key with capitals takes the hashed path and keeps its own name.
		/// </summary>
		private static readonly Regex PlainKey = new Regex("^[a-z0-9]+$");
		private static readonly Regex NonIdentifierCharacters = new Regex("[^a-z0-9]+");

		public PostgreSqlTimelineDatabaseProvider(SqlConnectionInfo connectionInfo)
		{
			ConnectionInfo = connectionInfo;
		}

		public SqlConnectionInfo ConnectionInfo { get; }

		public string GetChangeLogChangeTableName(string changeLogKey) => GetName(ChangeTablePrefix, changeLogKey);

		public string GetChangeLogContentTableName(string changeLogKey) => GetName(ContentTablePrefix, changeLogKey);

		public string GetEntitySourceMapTableName(string changeLogKey) => GetName(EntitySourceMapTablePrefix, changeLogKey);

		/// <summary>
		/// The primary key allows one change row per LastSequence, so inserting a duplicate
		/// sequence fails.
		/// </summary>
		public string CreateChangeLogChangeTableSql(string changeLogKey) =>
			$"create table if not exists {GetChangeLogChangeTableName(changeLogKey)} (" +
			"LastSequence integer not null primary key, ContentId integer not null)";

		public string CreateChangeLogContentTableSql(string changeLogKey) =>
			$"create table if not exists {GetChangeLogContentTableName(changeLogKey)} (" +
			"ContentId integer not null primary key, Content bytea not null)";

		/// <summary>
		/// Returns two statements joined by ";". The primary key serves lookups by source id, and
		/// the index on (EntityTypeId, EntityId) serves the lookups by entity id in
		/// GetEntitySourceMapSourceIdsSql.
		/// </summary>
		public string CreateEntitySourceMapTableSql(string publicChangeLogKey)
		{
			var table = GetEntitySourceMapTableName(publicChangeLogKey);
			return $"create table if not exists {table} (" +
				"EntityTypeId smallint not null, EntitySourceId text not null, EntityId integer not null, CurrentChangeSequence integer not null, " +
				"primary key (EntityTypeId, EntitySourceId)); " +
				$"create index if not exists {GetName(EntitySourceMapIndexPrefix, publicChangeLogKey)} on {table} (EntityTypeId, EntityId)";
		}

		public string DeleteTableSql(string tableName) => $"drop table if exists {tableName}";

		/// <summary>
		/// select * copies columns by position, so the target needs the source's column order, as
		/// tables made by the same create statement have.
		/// </summary>
		public string CopyTableDataSql(string sourceTableName, string targetTableName) =>
			$"insert into {targetTableName} select * from {sourceTableName}";

		/// <summary>
		/// Looks only in the current schema. The pattern accepts the three table prefixes followed
		/// by the characters GetName can produce; the map indexes are not in pg_tables.
		/// </summary>
		public string GetChangeLogTablesSql() =>
			"select tablename::text from pg_tables where schemaname = current_schema() " +
			$"and tablename ~ '^({ChangeTablePrefix}|{ContentTablePrefix}|{EntitySourceMapTablePrefix})[a-z0-9_]+$'";

		/// <summary>
		/// EXISTS returns one boolean and needs only one row to answer.
		/// </summary>
		public string ChangeRowsExistSql(string changeLogKey) =>
			$"select exists (select 1 from {GetChangeLogChangeTableName(changeLogKey)})";

		public string ContentRowsExistSql(string changeLogKey) =>
			$"select exists (select 1 from {GetChangeLogContentTableName(changeLogKey)})";

		public string GetChangeRowsSql(string changeLogKey) =>
			$"select LastSequence, ContentId from {GetChangeLogChangeTableName(changeLogKey)} " +
			"where LastSequence between @FromLastSequence and @ToLastSequence";

		public string CreateChangeSql(string changeLogKey) =>
			$"insert into {GetChangeLogChangeTableName(changeLogKey)} (LastSequence, ContentId) values (@LastSequence, @ContentId)";

		public string DeleteChangesSql(string changeLogKey, IEnumerable<string> lastSequenceParameterNames) =>
			$"delete from {GetChangeLogChangeTableName(changeLogKey)} where LastSequence in ({ParametersSql(lastSequenceParameterNames)})";

		public string DeleteAllChangesSql(string changeLogKey) => $"delete from {GetChangeLogChangeTableName(changeLogKey)}";

		/// <summary>
		/// The columns must follow the create order, ContentId then Content; byte[] goes to the
		/// bytea column.
		/// </summary>
		public DbTable ContentTable(string changeLogKey) =>
			DbTable.Create(GetChangeLogContentTableName(changeLogKey), new[]
			{
				DbColumn.Create<int>("ContentId"),
				DbColumn.Create<byte[]>("Content")
			});

		public string GetContentSql(string changeLogKey) =>
			$"select Content from {GetChangeLogContentTableName(changeLogKey)} where ContentId = @ContentId";

		public string DeleteContentSql(string changeLogKey, IEnumerable<string> contentIdParameterNames) =>
			$"delete from {GetChangeLogContentTableName(changeLogKey)} where ContentId in ({ParametersSql(contentIdParameterNames)})";

		public string DeleteAllContentSql(string changeLogKey) => $"delete from {GetChangeLogContentTableName(changeLogKey)}";

		/// <summary>
		/// The byte EntityTypeId goes to the smallint column, and the four columns follow the
		/// create order.
		/// </summary>
		public DbTable EntitySourceMapTable(string publicChangeLogKey) =>
			DbTable.Create(GetEntitySourceMapTableName(publicChangeLogKey), new[]
			{
				DbColumn.Create<byte>("EntityTypeId"),
				DbColumn.Create<string>("EntitySourceId"),
				DbColumn.Create<int>("EntityId"),
				DbColumn.Create<int>("CurrentChangeSequence")
			});

		/// <summary>
		/// Only changes an existing row; when no row matches, nothing is inserted and zero rows are
		/// affected.
		/// </summary>
		public string UpdateEntitySourceMapEntrySql(string publicChangeLogKey) =>
			$"update {GetEntitySourceMapTableName(publicChangeLogKey)} set CurrentChangeSequence = @CurrentChangeSequence " +
			"where EntityTypeId = @EntityTypeId and EntitySourceId = @EntitySourceId";

		/// <summary>
		/// Filtering on EntityTypeId and EntitySourceId matches the primary key of the map table.
		/// </summary>
		public string GetEntitySourceMapChangeIdsSql(string publicChangeLogKey, IEnumerable<string> entitySourceIdParameterNames) =>
			$"select EntitySourceId, CurrentChangeSequence from {GetEntitySourceMapTableName(publicChangeLogKey)} " +
			$"where EntityTypeId = @EntityTypeId and EntitySourceId in ({ParametersSql(entitySourceIdParameterNames)})";

		public string GetEntitySourceMapSourceIdsSql(string changeLogKey, IEnumerable<string> entityIdParameterNames) =>
			$"select EntityId, EntitySourceId from {GetEntitySourceMapTableName(changeLogKey)} " +
			$"where EntityTypeId = @EntityTypeId and EntityId in ({ParametersSql(entityIdParameterNames)})";

		private static string ParametersSql(IEnumerable<string> parameterNames) =>
			string.Join(", ", parameterNames.Select(n => "@" + n));

		/// <summary>
		/// Example: with "tl_change_", the key "abc123" gives "tl_change_abc123". "My-Key.1"
		/// becomes "tl_change_my_key_1_" followed by 12 hex digits. A key made only of symbols,
		/// such as "--", leaves an empty key part and gives "tl_change__" followed by the hash.
		/// </summary>
		private static string GetName(string prefix, string changeLogKey)
		{
			// Rejects null up front so both naming paths below get a non-null key.
			if (changeLogKey == null)
				throw new ArgumentNullException(nameof(changeLogKey));
			// A plain key that would not fit also takes the hashed path: a 60-character key plus
			// the 10-character "tl_change_" is 70, which is over 63.
			if (PlainKey.IsMatch(changeLogKey) && prefix.Length + changeLogKey.Length <= MaxIdentifierLength)
				return prefix + changeLogKey;
			// Hashes the unchanged key, case and symbols included, so keys that differ only in
			// those still get different hashes.
			var hash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(changeLogKey)), 0, HashLength / 2);
			// Trim removes the "_" runs left by symbols at either end of the key.
			var key = NonIdentifierCharacters.Replace(changeLogKey.ToLowerInvariant(), "_").Trim('_');
			// Keeps room for "_" and the hash: with "tl_content_" (11 characters), 63 − 11 − 1 −
			// 12 leaves 39 characters for the key.
			var maxKeyLength = MaxIdentifierLength - prefix.Length - 1 - HashLength;
			if (key.Length > maxKeyLength)
				key = key.Substring(0, maxKeyLength).TrimEnd('_');
			return prefix + key + "_" + hash;
		}
	}
}
