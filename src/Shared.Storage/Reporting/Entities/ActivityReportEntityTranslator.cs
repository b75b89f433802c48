/*
 * Builds a report activity from the stored values of a timeline activity entity, reading each
 * field by its name, so a value that is absent comes back as the type's default, which is null for
 * every nullable field here.
 */
using System;
using System.Dynamic;
using Shared.Storage.Reporting.ActivityReport;
using Shared.Storage.Timelines.ChangeLogs;

namespace Shared.Storage.Reporting.Entities
{
    public static class ActivityReportEntityTranslator
    {
        /// <summary>A report activity from the values of a timeline activity.</summary>
        public static ActivityReportActivity CreateActivity(RandomSequence lastChangeId, int entityId, EntityValues state)
        {
            // Start and end are rebuilt from their local times and one shared offset, so both ends
            // always carry the same offset.
            var timeInterval = state.GetActivityTimeInterval();
            return new ActivityReportActivity
            {
                ActivityId = entityId,
                Name = state.GetValueOrDefault<string>("name"),
                GroupId = state.GetValueOrDefault<int?>("groupId"),
                GroupListId = state.GetValueOrDefault<int?>("groupListId"),
                IsActive = state.GetValueOrDefault<bool?>("isActive"),
                IsBillable = state.GetValueOrDefault<bool?>("isBillable"),
                StartTime = new DateTimeOffset(timeInterval.StartLocal, timeInterval.Offset),
                EndTime = new DateTimeOffset(timeInterval.EndLocal, timeInterval.Offset),
                Notes = state.GetValueOrDefault<string>("notes"),
                RelatedActivityId = state.GetValueOrDefault<int?>("relatedActivityId"),
                CurrentChangeId = lastChangeId,
                Other = new ExpandoObject()
            };
        }
    }
}
