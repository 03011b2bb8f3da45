/*
 * STAND-IN for where Windows keeps the Startup folders: two settable paths (tests point them at
 * temp folders). Never shipped.
 */
namespace Pulse.Stubs;

public sealed partial class MemorySystem
{
    public string UserStartupFolder { get; set; } = "";

    public string CommonStartupFolder { get; set; } = "";

    public string StartupFolder(bool allUsers) => allUsers ? CommonStartupFolder : UserStartupFolder;
}
