/*
 * The one object through which Pulse.Core reaches Windows: the engine's System. WindowsSystem is
 * the real one; the tests and tries use the in-memory stand-in in stubs/. Each part of the engine
 * declares what it reads and writes in its own part of this interface (ISystem.<Part>.cs).
 */
namespace Pulse.Core.Platform;

public partial interface ISystem
{
    IRegistry Registry { get; }
}
