/*
 * Category holds get-only values. The constructor rejects a null or whitespace-only name, and
 * renaming builds a new instance that keeps the id, timestamp and update time.
 */
using System;



namespace Shared.Storage.Categories
{
  public class Category
  {
    public int CategoryId { get; }
    public string Name { get; }
    public RandomSequence Timestamp { get; }
    public DateTime UpdatedUtcTime { get; }

    public Category(int categoryId, string name, RandomSequence timestamp, DateTime updatedUtcTime)
    {
      if (name == null)
      {
        throw new ArgumentNullException(nameof(name));
      }

      // A name such as "  " trims to empty and is rejected, but a valid name is stored untrimmed.
      if (name.Trim() == string.Empty)
      {
        throw new ArgumentException("Category name cannot be empty.", nameof(name));
      }

      CategoryId = categoryId;
      Name = name;
      Timestamp = timestamp;
      UpdatedUtcTime = updatedUtcTime;
    }

    /// <summary>
    /// This goes through the constructor, so an invalid new name throws.
    /// </summary>
    public Category SetName(string newName)
    {
      return new Category(CategoryId, newName, Timestamp, UpdatedUtcTime);
    }
  }
}
