namespace Shared.Storage.Timelines.ChangeLogs
{
    /// <summary>The entity types of the changes of group and group list timelines.</summary>
    public static class EntityTypes
    {
        public const string Activity = "Activity";
        public const string Group = "Group";
        public const string GroupList = "GroupList";
        public const string Folder = "Folder";
    }
}
