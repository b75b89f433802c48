using System;
using Shared.Storage.Reporting.Generator;

namespace Shared.Storage.Retention
{
    public static class ReportChangesExtensions
    {
        /// <summary>Leaves out of the changes the activity time before <paramref name="minTime"/>.</summary>
        public static void TrimActivitiesByMinTime(this ReportChanges reportChanges, DateTime minTime)
        {
            ReportGeneratorHelper.TrimActivitiesByMinTime(reportChanges, minTime);
        }
    }
}
