using System.Runtime.Versioning;

namespace Pulse.Core.Platform;

/// <summary>Windows itself. Each part lives in WindowsSystem.<Part>.cs.</summary>
[SupportedOSPlatform("windows")]
public sealed partial class WindowsSystem : ISystem
{
    public IRegistry Registry { get; } = new WindowsRegistry();
}
