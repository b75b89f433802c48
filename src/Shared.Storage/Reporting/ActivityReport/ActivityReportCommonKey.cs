/*
 * Value-equality key for a common group or group list: two keys are equal when report group type
 * and key hash match, and the hash code is built from both, so it can key dictionaries such as
 * those IActivityReportDatabase returns. The two extra constructors take the type and the hash
 * from a ReportGroup or a ReportGroupList.
 */
using System;

namespace Shared.Storage.Reporting.ActivityReport
{
    /// <summary>What makes groups (or group lists) of different reports one common group: their type and key hash.</summary>
    public class ActivityReportCommonKey : IEquatable<ActivityReportCommonKey>
    {
        public byte ReportGroupType { get; }
        public string KeyHash { get; }

        public ActivityReportCommonKey(byte reportGroupType, string keyHash)
        {
            ReportGroupType = reportGroupType;
            KeyHash = keyHash;
        }

        public ActivityReportCommonKey(ReportGroup group)
            : this(group.ReportGroupType, group.KeyHash)
        {
        }

        public ActivityReportCommonKey(ReportGroupList groupList)
            : this(groupList.ReportGroupType, groupList.KeyHash)
        {
        }

        public bool Equals(ActivityReportCommonKey other)
        {
            // KeyHash compares as ordinal text; a null hash equals only another null hash.
            return other != null && ReportGroupType == other.ReportGroupType && KeyHash == other.KeyHash;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ActivityReportCommonKey);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(ReportGroupType, KeyHash);
        }
    }
}
