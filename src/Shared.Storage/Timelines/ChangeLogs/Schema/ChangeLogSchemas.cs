using System;

namespace Shared.Storage.Timelines.ChangeLogs.Schema
{
    /// <summary>The schemas of the timelines the reports know: the generic group and group list timelines and those built on them.</summary>
    public static class ChangeLogSchemas
    {
        public static readonly ChangeLogSchema Group = Create("ManicTime/Generic/Group", null);
        public static readonly ChangeLogSchema GroupList = Create("ManicTime/Generic/GroupList", null);
        public static readonly ChangeLogSchema Application = Create("ManicTime/Applications", Group);
        public static readonly ChangeLogSchema Document = Create("ManicTime/Documents", Group);
        public static readonly ChangeLogSchema ComputerUsage = Create("ManicTime/ComputerUsage", Group);
        public static readonly ChangeLogSchema Tag = Create("ManicTime/Tags", GroupList);

        private static ChangeLogSchema Create(string name, ChangeLogSchema baseSchema)
        {
            return new ChangeLogSchema(new ChangeLogSchemaType(name, new Version(1, 0), baseSchema?.Type));
        }
    }
}
