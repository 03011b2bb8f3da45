/*
 * The hardware part of the platform object: WMI classes (what the machine is made of, its drives,
 * memory and graphics) and the time the last start of Windows took. HardwareProbe and the
 * diagnosis read through these and do their own sense-making.
 */
namespace Pulse.Core.Platform;

public partial interface ISystem
{
    /// <summary>
    /// Every instance of a WMI class in a namespace (such as root\cimv2), with the named properties
    /// as WMI types them (string, uint32, uint64, ushort[], DMTF date strings...). A property with no
    /// value is null. Throws when the class cannot be read.
    /// </summary>
    IReadOnlyList<IReadOnlyDictionary<string, object?>> QueryWmi(string scope, string className, params string[] properties);

    /// <summary>How long the last start of Windows took in ms (Diagnostics-Performance event 100), or null.</summary>
    int? ReadBootMs();
}
