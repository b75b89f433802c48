namespace Shared.Storage.Reporting.ActivityReport.Sql
{
    /// <summary>One kind of group time table: the period its rows total, and whether its rows carry the day of week.</summary>
    public class ActivityReportTimeTableRule
    {
        /// <summary>The part of the table name after GroupTime, and the date_trunc field of its periods: "Hour" or "Year".</summary>
        public string Name { get; }
        public bool ContainsDayOfWeekColumn { get; }

        public ActivityReportTimeTableRule(string name, bool containsDayOfWeekColumn)
        {
            Name = name;
            ContainsDayOfWeekColumn = containsDayOfWeekColumn;
        }
    }
}
