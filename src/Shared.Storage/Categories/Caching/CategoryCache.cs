/*
 * Caches every category by CategoryId: the base class loads them with GetAllCategoriesAsync and
 * applies each CategorySaved event, ordering versions by their Timestamp.
 */
using System;
using System.Reactive.Linq;
using Shared.Storage.Caching;

namespace Shared.Storage.Categories.Caching
{
  public class CategoryCache : TimestampedValueCache<int, Category>
  {
    public Category[] Categories => Values;

    public CategoryCache(ICategoryDatabase categoryDatabase, IObservable<CategorySaved> categorySavedObservable)
      : base(categoryDatabase.GetAllCategoriesAsync, c => c?.Timestamp, c => c.CategoryId, categorySavedObservable.Select(s => (s.CategoryId, s.CategoryAfterSave)))
    {
    }
  }
}
