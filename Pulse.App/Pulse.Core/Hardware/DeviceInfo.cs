/*
 * What kind of PC this is, read once at start: a laptop or not, and how many graphics adapters
 * Windows sees.
 */
using Pulse.Core.Platform;

namespace Pulse.Core.Hardware;

/// <param name="IsLaptop">A portable PC (by its enclosure).</param>
/// <param name="GpuCount">Hardware graphics adapters; software adapters are not counted.</param>
public sealed record DeviceInfo(bool IsLaptop, int GpuCount)
{
    public static DeviceInfo Read(ISystem system) => new(Wmi.IsLaptop(system), Wmi.Adapters(system).Count());
}
