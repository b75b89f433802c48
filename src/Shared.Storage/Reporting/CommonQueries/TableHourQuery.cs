using Oblatix.ManicTime.Shared;

namespace Shared.Storage.Reporting.CommonQueries
{
    /// <summary>The hours [From, To) read from one group time table; a null end is open.</summary>
    public class TableHourQuery
    {
        public Hour? From { get; }
        public Hour? To { get; }

        public TableHourQuery(Hour? from, Hour? to)
        {
            From = from;
            To = to;
        }
    }
}
