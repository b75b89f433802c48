/*
 * Caches individual changes by sequence number, tagging each with its content id so that a lookup
 * for a different content misses.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Shared.Storage.Timelines.ChangeLogs;

namespace Shared.Storage.Databases.Sql.Timelines
{
	public class ChangeLogChangeCache
	{
		public void Add(int contentId, Change[] changes)
		{
			// A change whose sequence is already cached replaces the earlier entry, even when that
			// entry came from another content.
			EnumerableHelper.Each(
				changes,
				c => _changeCache[c.ChangeId.Sequence] =
					new ChangeLogChangeCacheEntry(contentId, c)
			);
		}

		public void Remove(int contentId)
		{
			// Drops every cached change tagged with this content id.
			_changeCache.Remove((key, value) => value.ContentId == contentId);
		}

		public Change GetChange(int sequence, int contentId)
		{
			ChangeLogChangeCacheEntry entry = _changeCache.GetValueOrDefault(sequence);

			// Returns null when the sequence is not cached or is cached under a different content
			// id.
			return entry?.ContentId == contentId ? entry.Change : null;
		}

		private readonly LruCache<int, ChangeLogChangeCacheEntry> _changeCache =
			new LruCache<int, ChangeLogChangeCacheEntry>(500, null, null, null);

		private class ChangeLogChangeCacheEntry
		{
			public ChangeLogChangeCacheEntry(int contentId, Change change)
			{
				ContentId = contentId;
				Change = change;
			}

			public int ContentId { get; }
			public Change Change { get; }
		}
	}
}
