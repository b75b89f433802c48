/*
 * Each record holds the state before and after a save of a category or a category group. Either
 * side may be null, but not both. The id or key comes from the before side when it exists,
 * otherwise from the after side.
 */
using System;



namespace Shared.Storage.Categories
{
  public class CategorySaved
  {
    /// <summary>
    /// This cannot throw on null, because the constructor guarantees that at least one snapshot is
    /// set.
    /// </summary>
    public int CategoryId => CategoryBeforeSave?.CategoryId ?? CategoryAfterSave.CategoryId;
    public Category CategoryBeforeSave { get; }
    public Category CategoryAfterSave { get; }

    public CategorySaved(Category categoryBeforeSave, Category categoryAfterSave)
    {
      if (categoryBeforeSave == null && categoryAfterSave == null)
      {
        // The exception names the after parameter, even though both arguments were null.
        throw new ArgumentNullException("categoryAfterSave");
      }
      CategoryBeforeSave = categoryBeforeSave;
      CategoryAfterSave = categoryAfterSave;
    }
  }

  public class CategoryGroupSaved
  {
    /// <summary>
    /// This uses the same fallback as CategoryId, applied to the group key.
    /// </summary>
    public CategoryGroupKey CategoryGroupKey => CategoryGroupBeforeSave?.CategoryGroupKey ?? CategoryGroupAfterSave.CategoryGroupKey;
    public CategoryGroup CategoryGroupBeforeSave { get; }
    public CategoryGroup CategoryGroupAfterSave { get; }

    public CategoryGroupSaved(CategoryGroup categoryGroupBeforeSave, CategoryGroup categoryGroupAfterSave)
    {
      if (categoryGroupBeforeSave == null && categoryGroupAfterSave == null)
      {
        throw new ArgumentNullException("categoryGroupAfterSave");
      }
      CategoryGroupBeforeSave = categoryGroupBeforeSave;
      CategoryGroupAfterSave = categoryGroupAfterSave;
    }
  }
}
