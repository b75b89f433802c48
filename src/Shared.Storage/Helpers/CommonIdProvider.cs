/*
 * Caches the common ids of common groups and group lists in two process-wide dictionaries keyed by
 * report group type and key hash. A Get method returns null until the matching Update method has
 * stored an id, and after that it returns the latest id stored. No code here removes an entry.
 */
using System.Collections.Concurrent;
using Shared.Storage.Multitenancy;
using Shared.Storage.Reporting.ActivityReport;

namespace Shared.Storage.Helpers
{
    /// <summary>The common ids of common groups and group lists already read, by group type and key hash, one entry shared by every tenant, as their rows are.</summary>
    public static class CommonIdProvider
    {
        /// <summary>
        /// Static ConcurrentDictionary fields let several threads read and write the same cache at
        /// once.
        /// </summary>
        private static readonly ConcurrentDictionary<(byte, string), int> CommonGroupIds = new ConcurrentDictionary<(byte, string), int>();
        private static readonly ConcurrentDictionary<(byte, string), int> CommonGroupListIds = new ConcurrentDictionary<(byte, string), int>();

        public static int? GetCommonGroupId(Tenant tenant, byte reportGroupType, string keyHash)
        {
            return CommonGroupIds.TryGetValue((reportGroupType, keyHash), out var commonId) ? commonId : (int?)null;
        }

        public static void UpdateCommonGroupIdCommon(Tenant tenant, ActivityReportCommonKey commonKey, int commonId)
        {
            CommonGroupIds[(commonKey.ReportGroupType, commonKey.KeyHash)] = commonId;
        }

        public static int? GetCommonGroupListId(Tenant tenant, byte reportGroupType, string keyHash)
        {
            return CommonGroupListIds.TryGetValue((reportGroupType, keyHash), out var commonId) ? commonId : (int?)null;
        }

        public static void UpdateCommonGroupListIdCommon(Tenant tenant, ActivityReportCommonKey commonKey, int commonId)
        {
            CommonGroupListIds[(commonKey.ReportGroupType, commonKey.KeyHash)] = commonId;
        }
    }
}
