using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Shared.Storage.Teams;
using Shared.Storage.Reporting.ActivityReport.Sql;

namespace Shared.Storage.Reporting.CommonQueries
{
    public class CommonReportingQueries
    {
        private readonly TeamDatabase _teamDatabase;

        public CommonReportingQueries(TeamDatabase teamDatabase)
        {
            _teamDatabase = teamDatabase;
        }

        /// <summary>The teams with the timelines of their members' devices, for the teams that have any.</summary>
        public async Task<Dictionary<Team, CommonReportTimeline[]>> GetTimelinesByTeamAsync(CommonReportTimeline[] timelines, CancellationToken cancellationToken)
        {
            var teams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
            return teams
                .Select(team => new { Team = team, Timelines = timelines.Where(t => team.Includes(t.Owner.UserId, t.DeviceName)).ToArray() })
                .Where(x => x.Timelines.Any())
                .ToDictionary(x => x.Team, x => x.Timelines);
        }

        /// <summary>The owners of the timelines, each once.</summary>
        public IEnumerable<CommonReportUser> GetUsers(CommonReportTimeline[] timelines)
        {
            return timelines.Select(t => t.Owner).GroupBy(u => u.UserId).Select(g => g.First());
        }

        /// <summary>
        /// The hours of the days from <paramref name="fromDate"/> to <paramref name="toDate"/> (each day shifted by <paramref name="dayStartShift"/> hours; a null end is open),
        /// split among the group time tables: whole years from the year table, the rest from the hour table, or everything from the hour table when <paramref name="tablesByHour"/>.
        /// </summary>
        public Dictionary<TableHourQueryKey, TableHourQuery[]> GetHourQueryByTable(Date? fromDate, Date? toDate, bool tablesByHour, int dayStartShift)
        {
            DateTime? from = fromDate?.StartDateTime.AddHours(dayStartShift);
            DateTime? to = toDate?.StartDateTime.AddDays(1).AddHours(dayStartShift);

            var hourTable = new TableHourQueryKey(ActivityReportTimeTableRules.ByDay);

            if (!tablesByHour)
            {
                DateTime? yearsFrom = from == null ? (DateTime?)null : new DateTime(from.Value.Year, 1, 1).AddYears(from.Value == new DateTime(from.Value.Year, 1, 1) ? 0 : 1);
                DateTime? yearsTo = to == null ? (DateTime?)null : new DateTime(to.Value.Year, 1, 1);

                if (yearsFrom == null || yearsTo == null || yearsFrom < yearsTo)
                {
                    var hourQueries = new List<TableHourQuery>();

                    if (from != null && from < yearsFrom)
                    {
                        hourQueries.Add(CreateQuery(from, yearsFrom));
                    }

                    if (to != null && yearsTo < to)
                    {
                        hourQueries.Add(CreateQuery(yearsTo, to));
                    }

                    var result = new Dictionary<TableHourQueryKey, TableHourQuery[]>
                    {
                        { new TableHourQueryKey(ActivityReportTimeTableRules.ByYear), new[] { CreateQuery(yearsFrom, yearsTo) } }
                    };

                    if (hourQueries.Count > 0)
                    {
                        result.Add(hourTable, hourQueries.ToArray());
                    }

                    return result;
                }
            }

            return new Dictionary<TableHourQueryKey, TableHourQuery[]>
            {
                { hourTable, new[] { CreateQuery(from, to) } }
            };
        }

        private static TableHourQuery CreateQuery(DateTime? from, DateTime? to)
        {
            return new TableHourQuery(from == null ? (Hour?)null : new Hour(from.Value), to == null ? (Hour?)null : new Hour(to.Value));
        }
    }
}
