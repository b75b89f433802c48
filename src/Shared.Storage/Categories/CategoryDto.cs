/*
 * CategoryDto is a settable mirror of Category that keeps the timestamp as text. CreateCategory
 * and CreateFromCategory convert between the two forms.
 */
using System;



namespace Shared.Storage.Categories
{
  public class CategoryDto
  {
    public int CategoryId { get; set; }
    public string Name { get; set; }
    public string Timestamp { get; set; }
    public DateTime UpdatedUtcTime { get; set; }

    public Category CreateCategory()
    {
      // The Category constructor validates Name, so a null or blank Name throws here.
      return new Category(CategoryId, Name, RandomSequence.Parse(Timestamp), UpdatedUtcTime);
    }

    public static CategoryDto CreateFromCategory(Category category)
    {
      // A null category gives a null DTO, and a null timestamp gives a null string.
      return category == null ? null : new CategoryDto
      {
        CategoryId = category.CategoryId,
        Name = category.Name,
        Timestamp = category.Timestamp?.Format(),
        UpdatedUtcTime = category.UpdatedUtcTime
      };
    }
  }
}
