using Oblatix.ManicTime.Shared;

namespace Shared.Storage.Reporting.ActivityReport
{
    /// <summary>One group list shared by all reports; a <see cref="CommonId"/> of 0 is one not stored yet.</summary>
    public class ActivityReportCommonGroupList
    {
        public int CommonId { get; set; }
        public ActivityReportCommonKey CommonKey { get; }
        public string Key { get; }
        public string Name { get; }
        public string Color { get; }
        public bool? IsBillable { get; }

        public ActivityReportCommonGroupList(int commonId, ActivityReportCommonKey commonKey, string key, string name, string color, bool? isBillable)
        {
            CommonId = commonId;
            CommonKey = commonKey;
            Key = key;
            Name = name;
            Color = color;
            IsBillable = isBillable;
        }

        /// <summary>From a row of CommonId, ReportGroupType, KeyHash, Key, Name, Color, IsBillable.</summary>
        public static ActivityReportCommonGroupList Create(object[] row)
        {
            return new ActivityReportCommonGroupList(row[0].AsInt32(), new ActivityReportCommonKey(row[1].AsByte(), row[2].AsString()),
                row[3].AsString(), row[4].AsString(), row[5].AsString(), row[6].AsNullableBoolean());
        }
    }
}
