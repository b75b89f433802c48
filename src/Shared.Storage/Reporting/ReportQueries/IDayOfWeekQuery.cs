/*
 * Implemented by queries that count only chosen days of the week.
 */
using System;

namespace Shared.Storage.Reporting.ReportQueries
{
    public interface IDayOfWeekQuery
    {
        DayOfWeek[] DaysOfWeek { get; }
    }
}
