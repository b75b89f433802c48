namespace Shared.Storage.Reporting.ReportQueries
{
    public interface IHourOfDayQuery
    {
        /// <summary>The clock hours (0 to 23) a query counts.</summary>
        int[] HoursOfDay { get; }
    }
}
