/*
 * Keeps only the timeline key for a device update state. CreateFrom reads nothing from the state
 * it gets, and reading back builds a new DeviceUpdateState from no stored data.
 */
using Shared.Storage.Timelines;

namespace Shared.Storage.Databases.Sql.Timelines.Dto
{
    public class DeviceUpdateStateDto
    {
        public string TimelineKey { get; set; }

        public static DeviceUpdateStateDto CreateFrom(string timelineKey, DeviceUpdateState state)
        {
            return new DeviceUpdateStateDto
            {
                TimelineKey = timelineKey
            };
        }

        public DeviceUpdateState CreateDeviceUpdateState()
        {
            return new DeviceUpdateState();
        }
    }
}
