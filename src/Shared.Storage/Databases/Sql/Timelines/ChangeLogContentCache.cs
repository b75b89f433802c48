/*
 * Caches the change array for each content id, replacing any earlier array for that id.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Shared.Storage.Timelines.ChangeLogs;

namespace Shared.Storage.Databases.Sql.Timelines
{
	public class ChangeLogContentCache
	{
		public void Add(int contentId, int lastContentSequence, Change[] changes)
		{
			_changeCache[contentId] = changes;
		}

		public void Remove(int contentId)
		{
			_changeCache.Remove(contentId);
		}

		/// <summary>
		/// Returns null when the content id has no cached array.
		/// </summary>
		public Change[] GetChanges(int contentId) =>
			_changeCache.GetValueOrDefault(contentId);

		private readonly LruCache<int, Change[]> _changeCache =
			new LruCache<int, Change[]>(null, null, 500, changes => changes.Length);
	}
}
