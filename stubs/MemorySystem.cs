/*
 * STAND-IN for Windows itself: the engine's platform object held in memory, so that Pulse.Core's
 * jobs run on any machine. Each part lives in MemorySystem.<Part>.cs beside the part of ISystem it
 * serves. Used by the tests and tries; never shipped.
 */
using Pulse.Core.Platform;

namespace Pulse.Stubs;

public sealed partial class MemorySystem : ISystem
{
    public MemoryRegistry MemoryRegistry { get; } = new();

    public IRegistry Registry => MemoryRegistry;
}
