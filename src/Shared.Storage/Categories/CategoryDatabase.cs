/*
 * Stores categories and category groups in two cached document databases: categories keyed by an
 * int id, and groups keyed by a CategoryGroupKey that point back to a category id. Each public
 * write method holds one async lock across its whole read-then-write sequence, so name lookups,
 * inserts and group updates from this instance do not interleave. Every create, update or delete
 * is reported to an observer as a before/after pair, with null before for creates and null after
 * for deletes. Names are trimmed before saving and matched case-insensitively.
 */
using System;
using System.Data;
using System.Linq;
using System.Reactive;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.DocumentDb;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Profiling;

// ReSharper disable MethodOverloadWithOptionalParameter

namespace Shared.Storage.Categories
{
  public class CategoryDatabase : ICategoryDatabase
  {
    private readonly DocumentDatabaseWithCaching<Category, int, CategoryDto> _categoryDatabase;
    private readonly DocumentDatabaseWithCaching<CategoryGroup, CategoryGroupKey, CategoryGroupDto> _categoryGroupDatabase;
    /// <summary>
    /// Held by every public method that writes. A check followed by a write, such as a name lookup
    /// then an insert, therefore runs as one step against other writers on this instance.
    /// </summary>
    private readonly AsyncLock _updateLock = new AsyncLock();
    /// <summary>
    /// Receives (before, after) pairs for categories. Before is null on insert and after is null on
    /// delete.
    /// </summary>
    private readonly IObserver<CategorySaved> _categorySavedObserver;
    private readonly IObserver<CategoryGroupSaved> _categoryGroupSavedObserver;

    public CategoryDatabase(DocumentDatabaseWithCachingFactory documentDatabaseFactory, IObserver<CategorySaved> categorySavedObserver, IObserver<CategoryGroupSaved> categoryGroupSavedObserver)
    {
      _categorySavedObserver = categorySavedObserver;
      _categoryGroupSavedObserver = categoryGroupSavedObserver;

      // The document key is the uppercased name. The timestamp is computed as the next value of
      // the stored sequence. Timestamp is kept out of the serialized body, and the metadata
      // callback copies id, timestamp and update time back onto the DTO.
      var categoryConfig = DocumentConfiguration.Create<CategoryDto>()
        .SetDocumentType("Category")
        .SetId(u => u.CategoryId, false)
        .SetComputedKey(u => GetCategoryKey(u.Name))
        .SetComputedTimestamp(c => c.Timestamp, t => RandomSequence.Parse(t).Next().Format())
        .DoNotSerialize(t => t.Timestamp)
        .SetUpdatedUtcTime(t => t.UpdatedUtcTime, false)
        .SetUpdateDocumentMetadata((c, dm) =>
        {
          // The document id is converted back to the int CategoryId. An id that is not numeric
          // would throw here.
          c.CategoryId = Convert.ToInt32(dm.Id);
          c.Timestamp = dm.Timestamp;
          c.UpdatedUtcTime = dm.UpdatedUtcTime;
          return c;
        });
      // The lambdas convert between DTO, Category and string ids, and pick out the id, timestamp
      // and update time. Both databases are given a five-minute TimeSpan.
      _categoryDatabase = documentDatabaseFactory.Create(DocumentDatabaseWithCachingConfiguration.Create<Category, int, CategoryDto>(
        categoryConfig,
        d => d.CreateCategory(), did => Convert.ToInt32(did), CategoryDto.CreateFromCategory, cid => Convert.ToString(cid), e => e.CategoryId, e => e.Timestamp, e => e.UpdatedUtcTime, TimeSpan.FromMinutes(5))
        .DisableWriteLocking());

      // The group id is formatted from TimelineType and KeyHash, and CategoryId is stored as the
      // document index. None of these are serialized in the body. The metadata callback below
      // restores them by parsing the id and converting the index.
      var categoryGroupConfig = DocumentConfiguration.Create<CategoryGroupDto>()
        .SetDocumentType("CategoryGroup")
        .SetComputedId(u => new CategoryGroupKey(u.TimelineType, u.KeyHash).Format())
        .SetComputedTimestamp(c => c.Timestamp, t => RandomSequence.Parse(t).Next().Format())
        .DoNotSerialize(t => t.Timestamp)
        .DoNotSerialize(u => u.KeyHash)
        .DoNotSerialize(u => u.TimelineType)
        .DoNotSerialize(u => u.CategoryId)
        .SetComputedIndex(i => i.CategoryId.ToString())
        .SetUpdatedUtcTime(t => t.UpdatedUtcTime, false)
        .SetUpdateDocumentMetadata((ct, dm) =>
        {
          var groupKey = CategoryGroupKey.Parse(dm.Id);
          ct.CategoryId = Convert.ToInt32(dm.Index);
          ct.TimelineType = groupKey.TimelineType;
          ct.KeyHash = groupKey.GroupKeyHash;
          ct.Timestamp = dm.Timestamp;
          ct.UpdatedUtcTime = dm.UpdatedUtcTime;
          return ct;
        });
      _categoryGroupDatabase = documentDatabaseFactory.Create(DocumentDatabaseWithCachingConfiguration.Create<CategoryGroup, CategoryGroupKey, CategoryGroupDto>(
        categoryGroupConfig,
        CategoryGroup.CreateFromDto, CategoryGroupKey.Parse, CategoryGroupDto.CreateFromCategoryGroup, eid => eid.Format(), e => e.CategoryGroupKey, e => e.Timestamp, e => e.UpdatedUtcTime, TimeSpan.FromMinutes(5))
        .DisableWriteLocking());
    }

    /// <summary>
    /// The name is trimmed, so a null, empty or whitespace-only name throws ArgumentException.
    /// Under the lock, an existing category is reused when its name matches ignoring case. For
    /// example, "  Work " matches a stored "work" and returns it unchanged. Otherwise a new
    /// category is inserted. Every given group is then pointed at that category's id.
    /// </summary>
    public async Task<Category> SetCategoryAsync(CategoryGroup[] groups, string categoryName, CancellationToken cancellationToken)
    {
      using (Profiler.Task("CategoryDatabase.SetCategory (categoryName)"))
      {
        var categoryNameToSave = GetCategoryName(categoryName);
        if (string.IsNullOrEmpty(categoryNameToSave))
        {
          throw new ArgumentException("categoryName");
        }

        Category category;
        using (await _updateLock.LockAsync(cancellationToken).ConfigureAwait(false))
        {
          category = await GetCategoryByNameAsync(categoryNameToSave, cancellationToken).ConfigureAwait(false);

          if (category == null)
          {
            category = await InsertCategoryAsync(categoryNameToSave, cancellationToken).ConfigureAwait(false);
          }
          // The category is inserted even when groups is empty, because the group step returns
          // early on an empty array.
          await SetCategoryAsync(groups.Select(g => g.SetCategory(category.CategoryId)).ToArray(), cancellationToken).ConfigureAwait(false);
          return category;
        }
      }
    }

    public async Task ClearCategoryAsync(CategoryGroupKey[] groupKeys, CancellationToken cancellationToken)
    {
      // An empty array returns before taking the lock.
      if (groupKeys.Length == 0)
      {
        return;
      }

      using (Profiler.Task("CategoryDatabase.ClearCategory"))
      using (await _updateLock.LockAsync(cancellationToken).ConfigureAwait(false))
      {
        // Keys are read and deleted 100 at a time, so 250 keys run as batches of 100, 100 and 50.
        // Only groups that were found get deleted and reported, so keys with no stored group are
        // skipped.
        foreach (var batch in groupKeys.Batch(100))
        {
          var existingItems = await GetCategoryGroupsAsync(batch, cancellationToken).ConfigureAwait(false);
          await DeleteCategoryGroupsAsync(existingItems, cancellationToken).ConfigureAwait(false);
        }
      }
    }

    public async Task<CategoryGroup[]> GetCategoryGroupsAsync(CategoryGroupKey[] groupKeys, CancellationToken cancellationToken)
    {
      using (Profiler.Task("CategoryDatabase.GetCategoryGroups (groupKeys)"))
      {
        // Duplicate keys are removed before the lookup, so each key is requested only once.
        return (await _categoryGroupDatabase.GetAsync(groupKeys.Distinct().ToArray(), cancellationToken).ConfigureAwait(false)).ToArray();
      }
    }

    public async Task<CategoryGroup[]> GetCategoryGroupsAsync(string categoryName, CancellationToken cancellationToken)
    {
      using (Profiler.Task("CategoryDatabase.GetCategoryGroups (categoryName)"))
      {
        // The name is compared as given, without trimming. When no category matches, an empty
        // array is returned.
        var categoryId = (await GetCategoryByNameAsync(categoryName, cancellationToken).ConfigureAwait(false))?.CategoryId;
        return categoryId == null ? new CategoryGroup[0] : await GetCategoryGroupsAsync(categoryId.Value, cancellationToken).ConfigureAwait(false);
      }
    }

    private async Task<CategoryGroup[]> GetCategoryGroupsAsync(int categoryId, CancellationToken cancellationToken)
    {
      // Loads every group and filters by CategoryId in memory.
      return (await _categoryGroupDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false)).Where(cg => cg.CategoryId == categoryId).ToArray();
    }

    public async Task<CategoryGroup[]> GetAllCategoryGroupsAsync(CancellationToken cancellationToken)
    {
      using (Profiler.Task("CategoryDatabase.GetAllCategoryGroups"))
      {
        return await _categoryGroupDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
      }
    }

    public async Task<Category[]> GetAllCategoriesAsync(CancellationToken cancellationToken)
    {
      using (Profiler.Task("CategoryDatabase.GetAllCategories"))
      {
        return await _categoryDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
      }
    }

    /// <summary>
    /// Only the trimmed name is taken from the argument. The other fields come from the stored
    /// copy, which is read under the lock.
    /// </summary>
    public async Task UpdateCategoryAsync(Category category, CancellationToken cancellationToken)
    {
      using (Profiler.Task("CategoryDatabase.UpdateCategory"))
      {
        cancellationToken.ThrowIfCancellationRequested();

        var categoryNameToSave = GetCategoryName(category.Name);
        if (string.IsNullOrEmpty(categoryNameToSave))
        {
          throw new ArgumentException("categoryName");
        }

        using (await _updateLock.LockAsync(cancellationToken).ConfigureAwait(false))
        {
          var categoryBeforeSave = await _categoryDatabase.GetSingleAsync(category.CategoryId, cancellationToken).ConfigureAwait(false);
          if (categoryBeforeSave == null)
          {
            // A category that has been removed, or never existed, is reported as a concurrency
            // conflict.
            throw new DBConcurrencyException($"Category not found ({category.CategoryId}).");
          }
          var categoryToSave = categoryBeforeSave.SetName(categoryNameToSave);
          var savedCategory = await _categoryDatabase.UpdateAsync(categoryToSave, cancellationToken).ConfigureAwait(false);
          _categorySavedObserver.OnNext(new CategorySaved(categoryBeforeSave, savedCategory));
        }
      }
    }

    /// <summary>
    /// Does nothing if the category is missing. Otherwise it deletes and reports the category's
    /// groups first, then deletes the category and reports it with a null after value.
    /// </summary>
    public async Task DeleteCategoryAsync(int categoryId, CancellationToken cancellationToken)
    {
      using (Profiler.Task("CategoryDatabase.DeleteCategory"))
      using (await _updateLock.LockAsync(cancellationToken).ConfigureAwait(false))
      {
        var categoryBeforeSave = await _categoryDatabase.GetSingleAsync(categoryId, cancellationToken).ConfigureAwait(false);
        if (categoryBeforeSave != null)
        {
          var categoryGroups = await GetCategoryGroupsAsync(categoryId, cancellationToken).ConfigureAwait(false);
          await DeleteCategoryGroupsAsync(categoryGroups, cancellationToken).ConfigureAwait(false);
          await _categoryDatabase.DeleteAsync(categoryBeforeSave, cancellationToken).ConfigureAwait(false);
          _categorySavedObserver.OnNext(new CategorySaved(categoryBeforeSave, null));
        }
      }
    }

    public async Task<int?> GetCurrentCategoryIdAsync(CancellationToken cancellationToken)
    {
      using (Profiler.Task("CategoryDatabase.GetCurrentCategoryId"))
      {
        return await _categoryDatabase.GetCurrentSequenceValueAsync(cancellationToken).ConfigureAwait(false);
      }
    }

    /// <summary>
    /// Splits the groups by whether a group with the same key is already stored. For example, with
    /// A stored and B new, A is updated and reported with the stored A as its before value, and B
    /// is created with a null before value.
    /// </summary>
    private async Task SetCategoryAsync(CategoryGroup[] groups, CancellationToken cancellationToken)
    {
      if (groups.Length == 0)
      {
        return;
      }

      using (Profiler.Task("CategoryDatabase.SetCategory"))
      {
        var existingGroups = await GetCategoryGroupsAsync(groups.Select(g => g.CategoryGroupKey).ToArray(), cancellationToken).ConfigureAwait(false);
        var existingGroupsByGroupKeys = existingGroups.ToDictionary(g => g.CategoryGroupKey);
        // Each update carries the stored timestamp instead of the caller's, which is null for
        // groups built by CategoryGroup.CreateNew.
        var groupsToSave = groups.Where(g => existingGroupsByGroupKeys.ContainsKey(g.CategoryGroupKey)).Select(g => new CategoryGroup(g.CategoryId, g.CategoryGroupKey, g.Key, g.Name, g.GroupType, existingGroupsByGroupKeys[g.CategoryGroupKey].Timestamp, g.UpdatedUtcTime)).ToArray();
        var newGroups = groups.Where(g => !existingGroupsByGroupKeys.ContainsKey(g.CategoryGroupKey)).ToArray();

        foreach (var groupToSave in groupsToSave)
        {
          var categoryGroup = await _categoryGroupDatabase.UpdateAsync(groupToSave, cancellationToken).ConfigureAwait(false);
          _categoryGroupSavedObserver.OnNext(new CategoryGroupSaved(existingGroupsByGroupKeys[groupToSave.CategoryGroupKey], categoryGroup));
        }

        foreach (var newGroup in newGroups)
        {
          var savedGroup = await _categoryGroupDatabase.CreateAsync(newGroup, cancellationToken).ConfigureAwait(false);
          _categoryGroupSavedObserver.OnNext(new CategoryGroupSaved(null, savedGroup));
        }
      }
    }

    private async Task<Category> GetCategoryByNameAsync(string categoryName, CancellationToken cancellationToken)
    {
      var categories = await _categoryDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
      // Scans every category. SingleOrDefault throws if more than one name matches ignoring case.
      return categories.SingleOrDefault(c => c.Name.EqualsIgnoringCase(categoryName));
    }

    private async Task<Category> InsertCategoryAsync(string categoryName, CancellationToken cancellationToken)
    {
      // The new category is built with id 0 and a null timestamp. The category returned by
      // CreateAsync is the one published and returned.
      var savedCategory = await _categoryDatabase.CreateAsync(new Category(0, categoryName, null, DateTime.UtcNow), cancellationToken).ConfigureAwait(false);
      _categorySavedObserver.OnNext(new CategorySaved(null, savedCategory));
      return savedCategory;
    }

    private async Task DeleteCategoryGroupsAsync(CategoryGroup[] categoryGroups, CancellationToken cancellationToken)
    {
      // All deletes go through one batch command, and each group is reported as deleted
      // afterwards.
      await _categoryGroupDatabase.ExecuteBatchAsync(categoryGroups.Select(DocumentDatabaseBatchCommand.Delete).ToArray(), cancellationToken).ConfigureAwait(false);
      categoryGroups.Each(cg => _categoryGroupSavedObserver.OnNext(new CategoryGroupSaved(cg, null)));
    }

    private static string GetCategoryKey(string categoryName)
    {
      // Uppercasing with invariant culture makes "Work" and "work" share the key "WORK".
      return categoryName.ToUpperInvariant();
    }

    private string GetCategoryName(string name)
    {
      // A null name stays null, and callers treat that as invalid.
      return name?.Trim();
    }
  }
}
