/*
 * The calendar periods a date column of a time query totals by.
 */
namespace Shared.Storage.Reporting.ReportQueries
{
    public enum GroupByTime
    {
        Day,
        Week,
        Month,
        Year
    }
}
