/*
 * Displays and their refresh rates through user32 (the rates offered at the current resolution),
 * and a System Restore point through srclient.
 */
using System.Runtime.InteropServices;

namespace Pulse.Core.Platform;

public sealed partial class WindowsSystem
{
    /// <summary>
    /// Index -1 given to EnumDisplaySettingsW reads the mode in use rather than one of the listed
    /// modes.
    /// </summary>
    private const int CurrentSettings = -1;

    public IReadOnlyList<DisplayInfo> Displays
    {
        // Lists each display attached to the desktop with its current rate and the rates Windows
        // offers at the same width, height and colour depth; adapters that are off or have no
        // current mode are left out.
        get
        {
            const int attachedToDesktop = 1;
            List<DisplayInfo> all = [];
            // cb must hold the struct's size for each call, so each round starts from a new
            // struct; the loop ends at the first index with no device.
            var dev = new DisplayDevice { cb = Marshal.SizeOf<DisplayDevice>() };
            for (uint i = 0; EnumDisplayDevicesW(null, i, ref dev, 0); i++, dev = new DisplayDevice { cb = Marshal.SizeOf<DisplayDevice>() })
            {
                if ((dev.StateFlags & attachedToDesktop) == 0 || Mode(dev.DeviceName, CurrentSettings) is not { } now) continue;
                SortedSet<int> rates = [];
                for (int m = 0; Mode(dev.DeviceName, m) is { } mode; m++)
                {
                    // Only modes matching the current resolution and depth count: at 2560×1440 and
                    // 32 bits, modes of that size at 60, 144 and 165 Hz are kept, and a 1920×1080
                    // mode at 240 Hz is not. The SortedSet drops repeats and keeps the rates
                    // ascending.
                    if (mode.dmPelsWidth == now.dmPelsWidth && mode.dmPelsHeight == now.dmPelsHeight && mode.dmBitsPerPel == now.dmBitsPerPel)
                        rates.Add(mode.dmDisplayFrequency);
                }
                all.Add(new DisplayInfo(dev.DeviceName, now.dmDisplayFrequency, [.. rates]));
            }
            return all;
        }
    }

    public void SetRefreshRate(string device, int hz)
    {
        const int displayFrequency = 0x400000, updateRegistry = 1;
        // Starting from the current mode keeps its resolution; dmFields then marks only the
        // frequency as changed, and updateRegistry asks Windows to store the mode as well as
        // switch to it.
        DevMode mode = Mode(device, CurrentSettings) ?? throw new InvalidOperationException($"Display {device} was not found.");
        mode.dmFields = displayFrequency;
        mode.dmDisplayFrequency = hz;
        int result = ChangeDisplaySettingsExW(device, ref mode, IntPtr.Zero, updateRegistry, IntPtr.Zero);
        // Any result other than zero means Windows did not switch.
        if (result != 0) throw new InvalidOperationException($"Windows refused {hz} Hz on {device} (code {result}).");
    }

    public void CreateRestorePoint(string description)
    {
        const int beginChange = 100, endChange = 101, modifySettings = 12;
        // The begin call opens a restore point and returns its sequence number in status; the end
        // call passes that number back to close it. Status 1058 gets its own message, and other
        // codes get the text Windows gives for them.
        var info = new RestorePointInfo { dwEventType = beginChange, dwRestorePtType = modifySettings, szDescription = description };
        if (!SRSetRestorePointW(ref info, out StateManagerStatus status))
            throw new InvalidOperationException(status.nStatus == 1058
                ? "System Protection is off for the Windows drive."
                : new System.ComponentModel.Win32Exception(status.nStatus).Message);
        info = new RestorePointInfo { dwEventType = endChange, llSequenceNumber = status.llSequenceNumber, szDescription = description };
        SRSetRestorePointW(ref info, out _);
    }

    private static DevMode? Mode(string device, int index)
    {
        // dmSize must be set before EnumDisplaySettingsW fills the struct.
        var mode = new DevMode { dmSize = (short)Marshal.SizeOf<DevMode>() };
        return EnumDisplaySettingsW(device, index, ref mode) ? mode : null;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DisplayDevice
    {
        public int cb;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        public int StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DevMode
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        public short dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
        /// <summary>
        /// These four fields fill the bytes of DEVMODE that a display uses for its position and
        /// orientation, so the fields after them land at their offsets.
        /// </summary>
        public int dmFields, dmPositionX, dmPositionY, dmDisplayOrientation, dmDisplayFixedOutput;
        public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public short dmLogPixels;
        public int dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
        public int dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
    private struct RestorePointInfo
    {
        public int dwEventType, dwRestorePtType;
        public long llSequenceNumber;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szDescription;
    }

    /// <summary>
    /// Pack = 1 puts llSequenceNumber straight after nStatus, at offset 4 rather than 8.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct StateManagerStatus
    {
        public int nStatus;
        public long llSequenceNumber;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplayDevicesW(string? device, uint index, ref DisplayDevice info, uint flags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplaySettingsW(string device, int mode, ref DevMode info);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int ChangeDisplaySettingsExW(string device, ref DevMode mode, IntPtr window, int flags, IntPtr param);

    [DllImport("srclient.dll", CharSet = CharSet.Unicode)]
    private static extern bool SRSetRestorePointW(ref RestorePointInfo info, out StateManagerStatus status);
}
