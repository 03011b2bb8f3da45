/*
 * Starts explorer.exe from the Windows folder with the address as one quoted argument, with shell
 * execution turned off.
 */
using System.Diagnostics;
using System.IO;

namespace Pulse.App;

/// <summary>
/// Opens a web link in the default browser by handing it to explorer.exe rather than shell-executing the address.
/// </summary>
public static class Browser
{
    public static void Open(string url)
    {
        // Embedded quotes become %22, so the address cannot end the quoted argument early; a null
        // address yields an empty pair of quotes.
        var info = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"), $"\"{url?.Replace("\"", "%22")}\"");
        info.UseShellExecute = false;
        Process.Start(info)?.Dispose(); // null where no new process was started
    }
}
