namespace Oblatix.ManicTime.Shared
{
    /// <summary>Where the storage runs.</summary>
    public enum HostEnvironmentType
    {
        Console
    }
}
