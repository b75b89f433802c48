/*
 * Immutable per-day total set once by the constructor: a common id, a calendar date and the number
 * of seconds counted that day.
 */
using Oblatix.ManicTime.Shared;

namespace Shared.Storage.Representations
{
    public class TimelineDayDbView
    {
        public int CommonId { get; }
        public Date Date { get; }
        public int TotalSeconds { get; }

        public TimelineDayDbView(int commonId, Date date, int totalSeconds)
        {
            CommonId = commonId;
            Date = date;
            TotalSeconds = totalSeconds;
        }
    }
}
