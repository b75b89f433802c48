/*
 * An immutable category group. It carries the id of the category it belongs to, its composite key,
 * display data, a group type and storage metadata. Changes produce new instances.
 */
using System;
using Shared.Storage.Reporting;



namespace Shared.Storage.Categories
{
  public class CategoryGroup
  {
    public int CategoryId { get; }
    public CategoryGroupKey CategoryGroupKey { get; }
    public string Key { get; }
    public string Name { get; }
    public ReportGroupType GroupType { get; }
    public RandomSequence Timestamp { get; }
    public DateTime UpdatedUtcTime { get; }

    public CategoryGroup(int categoryId, CategoryGroupKey categoryGroupKey, string key, string name, ReportGroupType groupType, RandomSequence timestamp, DateTime updatedUtcTime)
    {
      CategoryId = categoryId;
      CategoryGroupKey = categoryGroupKey;
      Key = key;
      Name = name;
      GroupType = groupType;
      Timestamp = timestamp;
      UpdatedUtcTime = updatedUtcTime;
    }

    public static CategoryGroup CreateNew(CategoryGroupKey categoryGroupKey, string key, string name, ReportGroupType groupType)
    {
      // Category id 0, a null timestamp and the current UTC time mark a group that has not been
      // saved yet.
      return new CategoryGroup(0, categoryGroupKey, key, name, groupType, null, DateTime.UtcNow);
    }
    
    public static CategoryGroup CreateFromDto(CategoryGroupDto dto)
    {
      // Rebuilds the composite key from TimelineType and KeyHash, and casts the stored int back to
      // ReportGroupType.
      return new CategoryGroup(dto.CategoryId, new CategoryGroupKey(dto.TimelineType, dto.KeyHash), dto.Key, dto.Name, (ReportGroupType) dto.GroupType, RandomSequence.Parse(dto.Timestamp), dto.UpdatedUtcTime);
    }

    /// <summary>
    /// Returns a copy in which only the category id differs.
    /// </summary>
    public CategoryGroup SetCategory(int categoryId)
    {
      return new CategoryGroup(categoryId, CategoryGroupKey, Key, Name, GroupType, Timestamp, UpdatedUtcTime);
    }
  }
}
