/*
 * Keeps common groups and group lists in memory once read, indexed by common id, with common
 * groups also indexed by key hash. The dictionaries are concurrent, so callers need no lock of
 * their own. Lookups return null on a miss, and updates overwrite any earlier entry with the same
 * id or hash.
 */
using System.Collections.Concurrent;
using Oblatix.ManicTime.Shared.Helpers;
using Shared.Storage.Multitenancy;

namespace Shared.Storage.Reporting.ActivityReport.Sql
{
    /// <summary>The common groups and group lists already read. Their rows have no owner, so one entry serves every tenant.</summary>
    public class SqlActivityReportCache
    {
        private readonly ConcurrentDictionary<int, ActivityReportCommonGroup> _commonGroupByCommonId = new ConcurrentDictionary<int, ActivityReportCommonGroup>();
        /// <summary>
        /// Keyed by KeyHash alone; the report group type is not part of this key.
        /// </summary>
        private readonly ConcurrentDictionary<string, ActivityReportCommonGroup> _commonGroupByKeyHash = new ConcurrentDictionary<string, ActivityReportCommonGroup>();
        private readonly ConcurrentDictionary<int, ActivityReportCommonGroupList> _commonGroupListByCommonId = new ConcurrentDictionary<int, ActivityReportCommonGroupList>();

        public ActivityReportCommonGroupList GetCommonGroupListByCommonId(Tenant tenant, int commonId)
        {
            return _commonGroupListByCommonId.GetValueOrDefault(commonId);
        }

        public void UpdateCommonGroupList(Tenant tenant, ActivityReportCommonGroupList commonGroupList)
        {
            _commonGroupListByCommonId[commonGroupList.CommonId] = commonGroupList;
        }

        public ActivityReportCommonGroup GetCommonGroupByCommonId(Tenant tenant, int commonId)
        {
            return _commonGroupByCommonId.GetValueOrDefault(commonId);
        }

        public ActivityReportCommonGroup GetCommonGroupByKeyHash(Tenant tenant, string keyHash)
        {
            return _commonGroupByKeyHash.GetValueOrDefault(keyHash);
        }

        /// <summary>
        /// The two indexes are written one after the other, so a reader in between can find the
        /// group by id but not yet by hash.
        /// </summary>
        public void UpdateCommonGroup(Tenant tenant, ActivityReportCommonGroup commonGroup)
        {
            _commonGroupByCommonId[commonGroup.CommonId] = commonGroup;
            _commonGroupByKeyHash[commonGroup.CommonKey.KeyHash] = commonGroup;
        }
    }
}
