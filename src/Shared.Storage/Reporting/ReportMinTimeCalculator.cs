using System;

namespace Shared.Storage.Reporting
{
    public static class ReportMinTimeCalculator
    {
        /// <summary>
        /// The time before which reports hold nothing: the start of the (shifted) day <paramref name="maxAge"/> days before today, or the start of
        /// <paramref name="minDate"/> if that is later; null when neither is set.
        /// </summary>
        public static DateTime? GetMinTime(DateTime now, DateTime? minDate, int? maxAge, int dayStartShift)
        {
            var fromMaxAge = maxAge == null ? (DateTime?)null : now.AddHours(-dayStartShift).Date.AddDays(-maxAge.Value).AddHours(dayStartShift);
            var fromMinDate = minDate?.Date.AddHours(dayStartShift);
            return fromMinDate > fromMaxAge || fromMaxAge == null ? fromMinDate : fromMaxAge;
        }
    }
}
