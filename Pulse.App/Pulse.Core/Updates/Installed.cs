/*
 * Whether this process is the copy of Pulse the setup installed: %ProgramFiles%\Pulse for
 * Windows\Pulse.exe, the setup's Places.App. Only that copy updates itself.
 */
namespace Pulse.Core.Updates;

public static class Installed
{
    public static string App => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Pulse for Windows", "Pulse.exe");

    public static bool IsThisCopy() =>
        Environment.ProcessPath is { } running && string.Equals(Path.GetFullPath(running), App, StringComparison.OrdinalIgnoreCase);
}
