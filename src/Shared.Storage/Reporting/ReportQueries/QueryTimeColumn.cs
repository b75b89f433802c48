/*
 * The kinds of extra column a time query can total by, each a nested subclass carrying what its
 * grouping needs: nothing for the publish key, a day-start shift for the hour, or a period with
 * week start and shift for the date.
 */
using System;

namespace Shared.Storage.Reporting.ReportQueries
{
    /// <summary>What query times are totalled by besides the common group: null for nothing.</summary>
    public abstract class QueryTimeColumn
    {
        public class TimelinePublishKey : QueryTimeColumn
        {
        }

        public class HourOfDay : QueryTimeColumn
        {
            public int ShiftDayStart { get; }

            public HourOfDay(int shiftDayStart)
            {
                ShiftDayStart = shiftDayStart;
            }
        }

        public class Date : QueryTimeColumn
        {
            public GroupByTime DateType { get; }
            public DayOfWeek FirstDayOfWeek { get; }
            /// <summary>
            /// Hours past midnight that each day is taken to start.
            /// </summary>
            public int ShiftDayStart { get; }

            public Date(GroupByTime dateType, DayOfWeek firstDayOfWeek, int shiftDayStart)
            {
                DateType = dateType;
                FirstDayOfWeek = firstDayOfWeek;
                ShiftDayStart = shiftDayStart;
            }
        }
    }
}
