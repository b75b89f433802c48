/*
 * Tests the category store of a storage host, checking each result both through database queries
 * and through the host's in-memory group and category caches. One test assigns groups to named
 * categories, then moves, renames, clears and deletes them. The other test checks how a group key
 * string splits and formats.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Categories;
using Shared.Storage.Host;
using Shared.Storage.Reporting;
using Xunit;

namespace Shared.Storage.Tests
{
    public class CategoryTests : IClassFixture<DatabaseFixture>
    {
        private static readonly CancellationToken None = CancellationToken.None;
        private readonly StorageServices _storage;

        public CategoryTests(DatabaseFixture fixture)
        {
            // xUnit builds a new instance for each test, so each test gets its own services over
            // the shared fixture database.
            _storage = fixture.CreateStorage();
        }

        /// <summary>
        /// Key, display key and name all derive from the hash, so "b" gives key "key b" and name
        /// "Name b".
        /// </summary>
        private static CategoryGroup Group(string keyHash)
        {
            return CategoryGroup.CreateNew(new CategoryGroupKey("ManicTime/Applications", keyHash), "key " + keyHash, "Name " + keyHash, ReportGroupType.Application);
        }

        [Fact]
        public async Task GroupsAreSetMovedRenamedClearedAndDeleted()
        {
            await _storage.StartAsync(None);
            // The name is trimmed to "Work" and then matched without regard to case, so the "WORK"
            // call returns the same category id instead of creating a new one.
            var work = await _storage.CategoryDatabase.SetCategoryAsync(new[] { Group("a"), Group("b") }, " Work ", None);
            Assert.Equal("Work", work.Name);
            Assert.Equal(work.CategoryId, (await _storage.CategoryDatabase.SetCategoryAsync(new[] { Group("c") }, "WORK", None)).CategoryId);
            // Assigning "b" to Play moves it out of Work, so Work is left with "a" and "c". The
            // most recently set category is also expected as the current category id.
            var play = await _storage.CategoryDatabase.SetCategoryAsync(new[] { Group("b") }, "Play", None);

            Assert.Equal(new[] { "a", "c" }, (await _storage.CategoryDatabase.GetCategoryGroupsAsync("work", None)).Select(g => g.CategoryGroupKey.GroupKeyHash).OrderBy(h => h));
            Assert.Equal(play.CategoryId, _storage.CategoryGroupCache.CategoryGroups.Single(g => g.CategoryGroupKey.GroupKeyHash == "b").CategoryId);
            Assert.Equal(play.CategoryId, await _storage.CategoryDatabase.GetCurrentCategoryIdAsync(None));

            await _storage.CategoryDatabase.UpdateCategoryAsync(work.SetName("Office"), None);
            Assert.Equal(new[] { "Office", "Play" }, _storage.CategoryCache.Categories.Select(c => c.Name).OrderBy(n => n));

            // Clearing "c" and deleting Play, which still holds "b", leaves only group "a" and the
            // renamed Office category, both in the database and in the cache.
            await _storage.CategoryDatabase.ClearCategoryAsync(new[] { new CategoryGroupKey("ManicTime/Applications", "c") }, None);
            await _storage.CategoryDatabase.DeleteCategoryAsync(play.CategoryId, None);
            Assert.Equal(new[] { "a" }, (await _storage.CategoryDatabase.GetAllCategoryGroupsAsync(None)).Select(g => g.CategoryGroupKey.GroupKeyHash));
            Assert.Equal(new[] { "Office" }, (await _storage.CategoryDatabase.GetAllCategoriesAsync(None)).Select(c => c.Name));
            Assert.Equal(new[] { "a" }, _storage.CategoryGroupCache.CategoryGroups.Select(g => g.CategoryGroupKey.GroupKeyHash));
            await _storage.StopAsync(None);
        }

        [Fact]
        public void GroupKeysSplitAtTheLastSlash()
        {
            // The split happens at the last slash, so the prefix keeps its inner slash and only
            // "hash" becomes the group key hash.
            var key = CategoryGroupKey.Parse("ManicTime/Applications/hash");
            Assert.Equal(new CategoryGroupKey("ManicTime/Applications", "hash"), key);
            Assert.Equal("ManicTime/Applications/hash", key.Format());
        }
    }
}
