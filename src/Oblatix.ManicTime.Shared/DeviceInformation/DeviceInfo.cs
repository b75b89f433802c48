/*
 * Carries the environment id and device name that the device info reader reads for this machine.
 */
namespace Oblatix.ManicTime.Shared.DeviceInformation
{
    public class DeviceInfo
    {
        public string EnvironmentId { get; }

        public string DeviceName { get; }

        public DeviceInfo(string environmentId, string deviceName)
        {
            EnvironmentId = environmentId;
            DeviceName = deviceName;
        }
    }
}
