/*
 * The active time report's answer: the date range it covers and one group per team, user or
 * device, as the query grouped them.
 */
using Oblatix.ManicTime.Shared;

namespace Shared.Storage.Reporting.ReportQueries.ActiveTime
{
    public class GetActiveTimeResult
    {
        public Date FromDate { get; }
        public Date ToDate { get; }
        public GetActiveTimeGroup[] Groups { get; }

        public GetActiveTimeResult(Date fromDate, Date toDate, GetActiveTimeGroup[] groups)
        {
            FromDate = fromDate;
            ToDate = toDate;
            Groups = groups;
        }
    }
}
