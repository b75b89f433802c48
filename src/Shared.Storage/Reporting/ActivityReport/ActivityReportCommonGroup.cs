/*
 * Holds a common group's type, key, name, color, two icon sizes and billable flag. Only CommonId
 * can be set after construction, so a group built with 0 can take its id later; CommonKey is the
 * identity that matches it across reports.
 */
namespace Shared.Storage.Reporting.ActivityReport
{
    /// <summary>One group shared by all reports; a <see cref="CommonId"/> of 0 is one not stored yet.</summary>
    public class ActivityReportCommonGroup
    {
        public int CommonId { get; set; }
        public ActivityReportCommonKey CommonKey { get; }
        public string GroupType { get; }
        public string Key { get; }
        public string Name { get; }
        public string Color { get; }
        public byte[] Icon16 { get; }
        public byte[] Icon32 { get; }
        public bool? IsBillable { get; }

        public ActivityReportCommonGroup(int commonId, ActivityReportCommonKey commonKey, string groupType, string key, string name, string color, byte[] icon16, byte[] icon32, bool? isBillable)
        {
            CommonId = commonId;
            CommonKey = commonKey;
            GroupType = groupType;
            Key = key;
            Name = name;
            Color = color;
            Icon16 = icon16;
            Icon32 = icon32;
            IsBillable = isBillable;
        }
    }
}
