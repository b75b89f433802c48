/*
 * Caches every category group by its CategoryGroupKey, loading them with GetAllCategoryGroupsAsync
 * and applying each CategoryGroupSaved event; a value whose Timestamp has a higher Sequence
 * replaces an older one.
 */
using System;
using System.Reactive.Linq;
using Shared.Storage.Caching;

namespace Shared.Storage.Categories.Caching
{
  public class CategoryGroupCache : TimestampedValueCache<CategoryGroupKey, CategoryGroup>
  {
    public CategoryGroup[] CategoryGroups => Values;

    public CategoryGroupCache(ICategoryDatabase categoryDatabase, IObservable<CategoryGroupSaved> categoryGroupSavedObservable)
      : base(categoryDatabase.GetAllCategoryGroupsAsync, g => g?.Timestamp, g => g.CategoryGroupKey, categoryGroupSavedObservable.Select(s => (s.CategoryGroupKey, s.CategoryGroupAfterSave)))
    {
    }
  }
}
