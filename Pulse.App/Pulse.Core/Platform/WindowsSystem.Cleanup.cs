/*
 * Cleanup on Windows: the known folders of each target, File.Delete (which refuses a file another
 * program holds open), and the shell's Recycle Bin calls.
 */
using System.Runtime.InteropServices;

namespace Pulse.Core.Platform;

public sealed partial class WindowsSystem
{
    // SHQUERYRBINFO as 64-bit Windows lays it out (the 64-bit numbers on 8-byte boundaries).
    [StructLayout(LayoutKind.Sequential)]
    private struct RecycleBinInfo
    {
        /// <summary>
        /// RecycleBinContents sets Size to the struct's byte count before the call. Sequential
        /// layout pads four bytes after Size, so Bytes starts at offset 8.
        /// </summary>
        public int Size;
        public long Bytes;
        public long Items;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHQueryRecycleBinW(string? rootPath, ref RecycleBinInfo info);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHEmptyRecycleBinW(IntPtr window, string? rootPath, uint flags);

    /// <summary>
    /// The flags are ORed together so the bin is emptied with no dialog, no progress window and no
    /// sound.
    /// </summary>
    private const uint NoConfirmation = 0x1, NoProgress = 0x2, NoSound = 0x4;

    /// <summary>
    /// Maps a cleanup target id to the folders it clears, built from the Windows, local app data
    /// and common app data folders; an unknown id gives an empty list. A folder in the list need
    /// not exist on this PC.
    /// </summary>
    public IReadOnlyList<string> CleanupFolders(string targetId)
    {
        string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        return targetId switch
        {
            "usertemp" => [Path.GetTempPath()],
            "wintemp" => [Path.Combine(windows, "Temp")],
            "updatecache" => [Path.Combine(windows, @"SoftwareDistribution\Download")],
            "deliveryopt" => [Path.Combine(windows, @"ServiceProfiles\NetworkService\AppData\Local\Microsoft\Windows\DeliveryOptimization\Cache")],
            "crashdumps" =>
            [
                Path.Combine(local, "CrashDumps"), Path.Combine(windows, "Minidump"),
                Path.Combine(common, @"Microsoft\Windows\WER\ReportArchive"), Path.Combine(common, @"Microsoft\Windows\WER\ReportQueue"),
            ],
            "shadercache" =>
            [
                Path.Combine(local, "D3DSCache"), Path.Combine(local, @"NVIDIA\DXCache"), Path.Combine(local, @"NVIDIA\GLCache"),
                Path.Combine(local, @"AMD\DxCache"), Path.Combine(local, @"AMD\DxcCache"), Path.Combine(local, @"AMD\VkCache"),
            ],
            "thumbcache" => [Path.Combine(local, @"Microsoft\Windows\Explorer")],
            _ => [],
        };
    }

    /// <summary>
    /// File.Delete throws when the file is held open or access is denied, and does nothing when the
    /// file is already gone.
    /// </summary>
    public void DeleteJunkFile(string path) => File.Delete(path);

    public (long Bytes, long Items) RecycleBinContents()
    {
        var info = new RecycleBinInfo { Size = Marshal.SizeOf<RecycleBinInfo>() };
        // A null root path asks for the bins of every drive together, and a failing HRESULT is
        // thrown as an exception rather than returning zeros.
        Marshal.ThrowExceptionForHR(SHQueryRecycleBinW(null, ref info));
        return (info.Bytes, info.Items);
    }

    // An already empty bin answers with an error code; there is nothing to report then.
    public void EmptyRecycleBin() => SHEmptyRecycleBinW(IntPtr.Zero, null, NoConfirmation | NoProgress | NoSound);
}
