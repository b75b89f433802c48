using System;
using System.Linq;

namespace Shared.Storage.Reporting.ReportQueries
{
    public static class QueryExtensions
    {
        public static bool IsAllDaysOfWeek(this DayOfWeek[] daysOfWeek)
        {
            return Enum.GetValues<DayOfWeek>().All(daysOfWeek.Contains);
        }
    }
}
