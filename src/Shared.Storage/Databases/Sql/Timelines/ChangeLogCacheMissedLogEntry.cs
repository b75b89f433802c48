/*
 * Records one change-log cache miss: the key, the cached and actual timestamps, and the stack
 * trace at construction, which shows the call path that created the entry.
 */
using System;

namespace Shared.Storage.Databases.Sql.Timelines
{
	public class ChangeLogCacheMissedLogEntry
	{
		public ChangeLogCacheMissedLogEntry(
			string changeLogKey, string cachedTimestamp, string actualTimestamp
		)
		{
			ChangeLogKey = changeLogKey;
			CachedTimestamp = cachedTimestamp;
			ActualTimestamp = actualTimestamp;
			StackTrace = Environment.StackTrace;
		}

		public string ChangeLogKey { get; set; }
		public string CachedTimestamp { get; set; }
		public string ActualTimestamp { get; set; }
		public string StackTrace { get; set; }
	}
}
