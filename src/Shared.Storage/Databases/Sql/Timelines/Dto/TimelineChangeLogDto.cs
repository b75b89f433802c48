/*
 * Refers to a change log by its key from a timeline row.
 */
namespace Shared.Storage.Databases.Sql.Timelines.Dto
{
    public class TimelineChangeLogDto
    {
        public string ChangeLogKey { get; set; }
    }
}
