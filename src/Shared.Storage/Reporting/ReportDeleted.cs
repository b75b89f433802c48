namespace Shared.Storage.Reporting
{
    /// <summary>A report was marked for deletion.</summary>
    public class ReportDeleted
    {
    }
}
