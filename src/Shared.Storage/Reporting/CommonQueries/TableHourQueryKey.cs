/*
 * Names the group time table a query reads by its rule. Equality and hash come from the rule
 * alone, so two keys built separately for the same rule find the same dictionary entry.
 */
using System;
using Shared.Storage.Reporting.ActivityReport.Sql;

namespace Shared.Storage.Reporting.CommonQueries
{
    /// <summary>The group time table a <see cref="TableHourQuery"/> reads.</summary>
    public class TableHourQueryKey : IEquatable<TableHourQueryKey>
    {
        public ActivityReportTimeTableRule Rule { get; }

        public TableHourQueryKey(ActivityReportTimeTableRule rule)
        {
            Rule = rule;
        }

        public bool Equals(TableHourQueryKey other)
        {
            // A null other is never equal; otherwise the rules are compared with ==.
            return other != null && Rule == other.Rule;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as TableHourQueryKey);
        }

        public override int GetHashCode()
        {
            return Rule.GetHashCode();
        }
    }
}
