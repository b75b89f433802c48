/*
 * Describes a change-log schema by name and version, with an optional base type that forms a chain
 * up to a root whose base is null.
 */
using System;

namespace Shared.Storage.Timelines.ChangeLogs.Schema
{
    public class ChangeLogSchemaType
    {
        public string Name { get; }
        public Version Version { get; }
        public ChangeLogSchemaType BaseType { get; }

        public ChangeLogSchemaType(string name, Version version, ChangeLogSchemaType baseType)
        {
            Name = name;
            Version = version;
            BaseType = baseType;
        }
    }
}
