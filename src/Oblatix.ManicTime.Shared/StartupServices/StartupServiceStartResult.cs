/*
 * Outcome reported by a startup service's StartAsync; Started is its only value.
 */
namespace Oblatix.ManicTime.Shared.StartupServices
{
    public enum StartupServiceStartResult
    {
        Started
    }
}
