/*
 * Reads this machine's environment id and device name asynchronously.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Shared.DeviceInformation
{
    public interface IDeviceInfoReader
    {
        Task<DeviceInfo> GetDeviceInfoAsync(CancellationToken cancellationToken);
    }
}
