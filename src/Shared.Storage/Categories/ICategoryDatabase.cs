/*
 * The contract for category storage. Setting a named category on a set of groups returns the
 * category. Groups can be cleared by key and read by keys, by name or all together. Categories can
 * be listed, updated and deleted by integer id, and the current category id may be null.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Categories
{
    public interface ICategoryDatabase
    {
        Task<Category> SetCategoryAsync(CategoryGroup[] groups, string name, CancellationToken cancellationToken);
        Task ClearCategoryAsync(CategoryGroupKey[] groupKeys, CancellationToken cancellationToken);
        Task<CategoryGroup[]> GetCategoryGroupsAsync(CategoryGroupKey[] groupKeys, CancellationToken cancellationToken);
        Task<CategoryGroup[]> GetCategoryGroupsAsync(string name, CancellationToken cancellationToken);
        Task<CategoryGroup[]> GetAllCategoryGroupsAsync(CancellationToken cancellationToken);
        Task<Category[]> GetAllCategoriesAsync(CancellationToken cancellationToken);
        Task UpdateCategoryAsync(Category category, CancellationToken cancellationToken);
        Task DeleteCategoryAsync(int categoryId, CancellationToken cancellationToken);
        Task<int?> GetCurrentCategoryIdAsync(CancellationToken cancellationToken);
    }
}
