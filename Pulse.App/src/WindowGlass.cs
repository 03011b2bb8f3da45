/*
 * Whether Windows draws Pulse's window frame see-through: Windows 11 22H2 or later, no
 * high-contrast theme, and "Transparency effects" on. Read afresh on every call, since the
 * Settings page compares it with the value it saw at start.
 */
using System.Windows;
using Microsoft.Win32;

namespace Pulse.App;

public static class WindowGlass
{
    private const string Personalize = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    public static bool IsAvailable =>
        Environment.OSVersion.Version.Build >= 22621
        && !SystemParameters.HighContrast
        // Windows treats a missing value as on.
        && Registry.CurrentUser.OpenSubKey(Personalize)?.GetValue("EnableTransparency") is not 0;
}
