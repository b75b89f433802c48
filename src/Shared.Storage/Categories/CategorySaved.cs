using System;



namespace Shared.Storage.Categories
{
  public class CategoryGroupSaved
  {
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
