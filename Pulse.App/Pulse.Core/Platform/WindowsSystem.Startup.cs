/*
 * Gives the per-user or all-users Startup folder path, which GetFolderPath returns as an empty
 * string when Windows has no such folder.
 */
namespace Pulse.Core.Platform;

public sealed partial class WindowsSystem
{
    public string StartupFolder(bool allUsers) =>
        Environment.GetFolderPath(allUsers ? Environment.SpecialFolder.CommonStartup : Environment.SpecialFolder.Startup);
}
