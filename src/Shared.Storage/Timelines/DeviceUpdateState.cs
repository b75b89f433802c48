using System;

namespace Shared.Storage.Timelines
{
    /// <summary>The device update state of a timeline; it carries no values, so all states are equal.</summary>
    public class DeviceUpdateState : IEquatable<DeviceUpdateState>
    {
        public bool Equals(DeviceUpdateState other)
        {
            return other != null;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as DeviceUpdateState);
        }

        public override int GetHashCode()
        {
            // A constant hash fits the rule that every instance equals every other.
            return 0;
        }
    }
}
