using System.Runtime.CompilerServices;

namespace Pulse.Core.Tests;

/// <summary>Keeps what the tests write (the log among it) out of the machine's own data folder.</summary>
internal static class TestData
{
    [ModuleInitializer]
    internal static void UseTempDataDir() =>
        PulsePaths.DataDir = Directory.CreateTempSubdirectory("pulse-tests-").FullName;
}
