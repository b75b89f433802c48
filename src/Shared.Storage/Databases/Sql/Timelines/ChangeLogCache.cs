/*
 * Process-wide store of change-log state keyed by change-log key: the latest SqlChangeLog, a
 * content cache and a change cache, each held in its own concurrent dictionary. The three maps
 * fill independently, so a key may sit in one and not the others. GetChangeLogKeys therefore
 * unions all three, and RemoveChangeLog clears a key from all of them, which is how the garbage
 * collector evicts change logs the database no longer has.
 */
using System.Collections.Concurrent;
using System.Linq;
using Oblatix.ManicTime.Shared.Helpers;

namespace Shared.Storage.Databases.Sql.Timelines
{
	public class ChangeLogCache
	{
		public string[] GetChangeLogKeys() =>
			_cache.Keys.Union(_contentCaches.Keys).Union(_changeCaches.Keys).ToArray();

		/// <summary>
		/// Returns null for a key with no cached SqlChangeLog.
		/// </summary>
		public SqlChangeLog GetChangeLog(string changeLogKey) =>
			_cache.GetValueOrDefault(changeLogKey);

		public void UpdateChangeLog(SqlChangeLog changeLog)
		{
			// Overwrites any earlier entry for the key, so the last update wins.
			_cache[changeLog.ChangeLog.ChangeLogKey] = changeLog;
		}

		public void RemoveChangeLog(string changeLogKey)
		{
			_cache.TryRemove(changeLogKey, out _);
			_contentCaches.TryRemove(changeLogKey, out _);
			_changeCaches.TryRemove(changeLogKey, out _);
		}

		public ChangeLogContentCache GetOrCreateChangeLogContentCache(string changeLogKey) =>
			_contentCaches.GetOrAdd(changeLogKey, (ck) => new ChangeLogContentCache());

		public ChangeLogChangeCache GetOrCreateChangeLogChangeCache(string changeLogKey) =>
			_changeCaches.GetOrAdd(changeLogKey, (ck) => new ChangeLogChangeCache());

		private readonly ConcurrentDictionary<string, SqlChangeLog> _cache =
			new ConcurrentDictionary<string, SqlChangeLog>();

		private readonly ConcurrentDictionary<string, ChangeLogContentCache>
			_contentCaches =
				new ConcurrentDictionary<string, ChangeLogContentCache>();

		private readonly ConcurrentDictionary<string, ChangeLogChangeCache>
			_changeCaches =
				new ConcurrentDictionary<string, ChangeLogChangeCache>();
	}
}
