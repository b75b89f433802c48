namespace Shared.Storage.Reporting
{
    /// <summary>What a report group stands for; stored as a byte.</summary>
    public enum ReportGroupType : byte
    {
        None = 0,
        Application = 1,
        Document = 2,
        WebSite = 3,
        Tag = 4
    }
}
