/*
 * Turns a startup command into the path of its executable, then asks shell32's SHGetFileInfo for
 * that file's large icon. The returned icon handle becomes a frozen WPF BitmapSource and is then
 * destroyed. A missing file, a missing icon or any exception ends in null rather than an error.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Pulse.App;

/// <summary>
/// The icon of the executable a startup command launches, read through shell32 into a frozen image.
/// </summary>
public static class AppIcons
{
    /// <summary>SHGetFileInfo flags: fetch the icon (Icon), at large size (LargeIcon).</summary>
    private const uint Icon = 0x000000100, LargeIcon = 0x000000000;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SHGetFileInfo(string path, uint attributes, ref ShFileInfo info, uint size, uint flags);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr icon);

    /// <summary>
    /// Sequential Unicode layout with 260- and 80-character inline buffers, passed by reference
    /// along with its marshalled size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ShFileInfo
    {
        public IntPtr hIcon;
        public int    iIcon;
        public uint   dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        public string szTypeName;
    }

    /// <summary>
    /// The executable's own icon; null where the target is not an existing file or has no icon.
    /// </summary>
    public static ImageSource? ForCommand(string command)
    {
        try
        {
            var path = ExecutablePath(command);
            if (path is null || !File.Exists(path)) return null;

            var info = new ShFileInfo();
            // A zero return, or a result with no icon handle, means there is no icon to show.
            if (SHGetFileInfo(path, 0, ref info, (uint)Marshal.SizeOf<ShFileInfo>(), LargeIcon | Icon) == IntPtr.Zero
                || info.hIcon == IntPtr.Zero) return null;
            try
            {
                // The finally block destroys the handle whether or not the conversion succeeds;
                // freezing lets the image be used from any thread.
                var image = Imaging.CreateBitmapSourceFromHIcon(info.hIcon, Int32Rect.Empty,
                    BitmapSizeOptions.FromEmptyOptions());
                image.Freeze();
                return image;
            }
            finally { DestroyIcon(info.hIcon); }
        }
        catch { return null; }
    }

    /// <summary>
    /// The executable a command's line names: a quoted path read through to its quote, else everything up to the
    /// first ".exe" with the rest of the line left off it. Environment variables expand first, since a startup
    /// command's own vocabulary includes them. Null on a command this does not know how to find it.
    /// </summary>
    public static string? ExecutablePath(string command)
    {
        var text = Environment.ExpandEnvironmentVariables(command.Trim());
        if (text.Length == 0) return null;
        if (text[0] == '"') // the Run key's quoted path, arguments after it
        {
            var end = text.IndexOf('"', 1);
            // Example: "\"C:\\A B\\x.exe\" /min" gives C:\A B\x.exe. A missing closing quote, or
            // an empty pair of quotes, gives null.
            return end <= 1 ? null : text[1..end];
        } // else: a bare path, possibly carrying arguments after its name

        // Everything up to and including the first ".exe"; without one, the whole line.
        var exe = text.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        // Examples: "C:\Tools\app.exe -silent" gives C:\Tools\app.exe; "notepad" comes back whole;
        // a line starting with ".exe" also comes back whole.
        return exe <= 0 ? text : text[..(exe + 4)];
    }
}
