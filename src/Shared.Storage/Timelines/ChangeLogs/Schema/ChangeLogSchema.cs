/*
 * Holds the schema type that gives a change log's schema its name, version and base type.
 */
namespace Shared.Storage.Timelines.ChangeLogs.Schema
{
    public class ChangeLogSchema
    {
        public ChangeLogSchemaType Type { get; }

        public ChangeLogSchema(ChangeLogSchemaType type)
        {
            Type = type;
        }
    }
}
