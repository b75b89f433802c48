using System.Collections.Concurrent;
using Oblatix.ManicTime.Shared.Helpers;
using Shared.Storage.Multitenancy;

namespace Shared.Storage.Reporting.ActivityReport.Sql
{
    /// <summary>The common groups and group lists already read, by tenant.</summary>
    public class SqlActivityReportCache
    {
        private readonly ConcurrentDictionary<(int?, int), ActivityReportCommonGroup> _commonGroupByCommonId = new ConcurrentDictionary<(int?, int), ActivityReportCommonGroup>();
        private readonly ConcurrentDictionary<(int?, string), ActivityReportCommonGroup> _commonGroupByKeyHash = new ConcurrentDictionary<(int?, string), ActivityReportCommonGroup>();
        private readonly ConcurrentDictionary<(int?, int), ActivityReportCommonGroupList> _commonGroupListByCommonId = new ConcurrentDictionary<(int?, int), ActivityReportCommonGroupList>();

        public ActivityReportCommonGroupList GetCommonGroupListByCommonId(Tenant tenant, int commonId)
        {
            return _commonGroupListByCommonId.GetValueOrDefault((tenant?.UserId, commonId));
        }

        public void UpdateCommonGroupList(Tenant tenant, ActivityReportCommonGroupList commonGroupList)
        {
            _commonGroupListByCommonId[(tenant?.UserId, commonGroupList.CommonId)] = commonGroupList;
        }

        public ActivityReportCommonGroup GetCommonGroupByCommonId(Tenant tenant, int commonId)
        {
            return _commonGroupByCommonId.GetValueOrDefault((tenant?.UserId, commonId));
        }

        public ActivityReportCommonGroup GetCommonGroupByKeyHash(Tenant tenant, string keyHash)
        {
            return _commonGroupByKeyHash.GetValueOrDefault((tenant?.UserId, keyHash));
        }

        public void UpdateCommonGroup(Tenant tenant, ActivityReportCommonGroup commonGroup)
        {
            _commonGroupByCommonId[(tenant?.UserId, commonGroup.CommonId)] = commonGroup;
            _commonGroupByKeyHash[(tenant?.UserId, commonGroup.CommonKey.KeyHash)] = commonGroup;
        }
    }
}
