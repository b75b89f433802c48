/*
 * Maps a CLR type to the System.Data DbType used for a database parameter, covering byte, int,
 * long, DateTime and bool (each also nullable), plus string and byte[].
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace Shared.Storage.Databases
{
	public static class DbTypeMap
	{
		/// <summary>
		/// A null type yields null. Any type missing from the map makes the dictionary indexer
		/// throw KeyNotFoundException, so typeof(decimal) fails rather than returning null.
		/// </summary>
		public static DbType? GetDbType(Type type) =>
			type != null ? TypeMap[type] : (DbType?)null;

		private static readonly Dictionary<Type, DbType> TypeMap =
			new Dictionary<Type, DbType>()
			{
				[typeof(byte)]      = DbType.Byte,
				[typeof(byte?)]     = DbType.Byte,
				[typeof(int)]       = DbType.Int32,
				[typeof(int?)]      = DbType.Int32,
				[typeof(long)]      = DbType.Int64,
				[typeof(long?)]     = DbType.Int64,
				[typeof(DateTime)]  = DbType.DateTime,
				[typeof(DateTime?)] = DbType.DateTime,
				[typeof(string)]    = DbType.String,
				[typeof(bool)]      = DbType.Boolean,
				[typeof(bool?)]     = DbType.Boolean,
				[typeof(byte[])]    = DbType.Binary,
			};
	}
}
