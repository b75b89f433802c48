using System.Collections.Concurrent;
using Shared.Storage.Multitenancy;
using Shared.Storage.Reporting.ActivityReport;

namespace Shared.Storage.Helpers
{
    /// <summary>The common ids of common groups and group lists already read, by tenant, group type and key hash.</summary>
    public static class CommonIdProvider
    {
        private static readonly ConcurrentDictionary<(int?, byte, string), int> CommonGroupIds = new ConcurrentDictionary<(int?, byte, string), int>();
        private static readonly ConcurrentDictionary<(int?, byte, string), int> CommonGroupListIds = new ConcurrentDictionary<(int?, byte, string), int>();

        public static int? GetCommonGroupId(Tenant tenant, byte reportGroupType, string keyHash)
        {
            return CommonGroupIds.TryGetValue((tenant?.UserId, reportGroupType, keyHash), out var commonId) ? commonId : (int?)null;
        }

        public static void UpdateCommonGroupIdCommon(Tenant tenant, ActivityReportCommonKey commonKey, int commonId)
        {
            CommonGroupIds[(tenant?.UserId, commonKey.ReportGroupType, commonKey.KeyHash)] = commonId;
        }

        public static int? GetCommonGroupListId(Tenant tenant, byte reportGroupType, string keyHash)
        {
            return CommonGroupListIds.TryGetValue((tenant?.UserId, reportGroupType, keyHash), out var commonId) ? commonId : (int?)null;
        }

        public static void UpdateCommonGroupListIdCommon(Tenant tenant, ActivityReportCommonKey commonKey, int commonId)
        {
            CommonGroupListIds[(tenant?.UserId, commonKey.ReportGroupType, commonKey.KeyHash)] = commonId;
        }
    }
}
