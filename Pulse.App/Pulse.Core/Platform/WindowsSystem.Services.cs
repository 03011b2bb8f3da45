/*
 * Service start types: read from the service's registry key, written through the Service Control
 * Manager so that Windows takes the change at once.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Pulse.Core.Platform;

public sealed partial class WindowsSystem
{
    /// <summary>
    /// Ends in a backslash so that a service name can be appended directly.
    /// </summary>
    private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services\";

    /// <summary>
    /// Null when the service has no Start value, for example when there is no such service key.
    /// </summary>
    public ServiceStart? GetServiceStart(string service)
    {
        if (Registry.Get(RegHive.LocalMachine, ServicesKey + service, "Start")?.AsNumber() is not { } start) return null;
        // Only a value of exactly 1 counts as delayed, and it matters only when Start is 2.
        bool delayed = Registry.Get(RegHive.LocalMachine, ServicesKey + service, "DelayedAutostart")?.AsNumber() == 1;
        // Any number above 3, not only 4, reads as Disabled; Start 2 with DelayedAutostart 1 gives
        // AutomaticDelayed.
        return start switch
        {
            0 => ServiceStart.Boot,
            1 => ServiceStart.System,
            2 => delayed ? ServiceStart.AutomaticDelayed : ServiceStart.Automatic,
            3 => ServiceStart.Demand,
            _ => ServiceStart.Disabled,
        };
    }

    public void SetServiceStart(string service, ServiceStart start)
    {
        // noChange leaves the service type and the error control as they are; delayedInfo is the
        // info level for the delayed auto-start setting.
        const uint connect = 0x0001, changeConfig = 0x0002, noChange = 0xFFFFFFFF, delayedInfo = 3;
        // Both automatic kinds map to 2; the delay is set by a separate call below.
        uint type = start switch
        {
            ServiceStart.Boot => 0,
            ServiceStart.System => 1,
            ServiceStart.Automatic or ServiceStart.AutomaticDelayed => 2,
            ServiceStart.Demand => 3,
            _ => 4,
        };
        // Null machine and database names open the local computer's active services database.
        IntPtr scm = OpenSCManagerW(null, null, connect);
        if (scm == IntPtr.Zero) throw new Win32Exception();
        try
        {
            IntPtr svc = OpenServiceW(scm, service, changeConfig);
            if (svc == IntPtr.Zero) throw new Win32Exception();
            try
            {
                // Only the start type is passed; the null strings and the zero tag leave the other
                // settings unchanged.
                if (!ChangeServiceConfigW(svc, noChange, type, noChange, null, null, IntPtr.Zero, null, null, null, null))
                    throw new Win32Exception();
                // The delayed flag means something only for automatic services.
                if (type == 2)
                {
                    // Plain Automatic writes 0, so a delay set earlier is cleared.
                    int delayed = start == ServiceStart.AutomaticDelayed ? 1 : 0;
                    if (!ChangeServiceConfig2W(svc, delayedInfo, ref delayed)) throw new Win32Exception();
                }
            }
            finally { CloseServiceHandle(svc); }
        }
        finally { CloseServiceHandle(scm); }
    }

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr OpenSCManagerW(string? machine, string? database, uint access);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr OpenServiceW(IntPtr scm, string name, uint access);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool ChangeServiceConfigW(IntPtr service, uint type, uint start, uint error, string? path,
        string? group, IntPtr tag, string? dependencies, string? account, string? password, string? displayName);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool ChangeServiceConfig2W(IntPtr service, uint level, ref int info);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool CloseServiceHandle(IntPtr handle);
}
