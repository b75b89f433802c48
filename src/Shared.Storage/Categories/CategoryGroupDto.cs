/*
 * Flat, settable storage shape of a CategoryGroup. The key is split into TimelineType and KeyHash,
 * the group type is stored as an int and the timestamp as a string.
 */
using System;



namespace Shared.Storage.Categories
{
  public class CategoryGroupDto
  {
    public int CategoryId { get; set; }
    public string Key { get; set; }
    public string Name { get; set; }
    public int GroupType { get; set; }
    public string TimelineType { get; set; }
    public string KeyHash { get; set; }
    public string Timestamp { get; set; }
    public DateTime UpdatedUtcTime { get; set; }

    public static CategoryGroupDto CreateFromCategoryGroup(CategoryGroup cg)
    {
      return new CategoryGroupDto
      {
        CategoryId = cg.CategoryId,
        Key = cg.Key,
        Name = cg.Name,
        GroupType = (int) cg.GroupType,
        TimelineType = cg.CategoryGroupKey.TimelineType,
        KeyHash = cg.CategoryGroupKey.GroupKeyHash,
        Timestamp = cg.Timestamp?.Format(),
        UpdatedUtcTime = cg.UpdatedUtcTime
      };
    }
  }
}
