/*
 * Power plans and their values through powrprof, and hibernation: read from the Power key,
 * switched with powercfg, which also makes or removes the hibernation file.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Pulse.Core.Platform;

public sealed partial class WindowsSystem
{
    public Guid ActiveScheme
    {
        get
        {
            // powrprof allocates the GUID it returns, and the finally frees it with LocalFree even
            // when copying it out throws.
            Check(PowerGetActiveScheme(IntPtr.Zero, out IntPtr p));
            try { return Marshal.PtrToStructure<Guid>(p); }
            finally { LocalFree(p); }
        }
    }

    public void SetActiveScheme(Guid scheme) => Check(PowerSetActiveScheme(IntPtr.Zero, ref scheme));

    public IReadOnlyList<Guid> Schemes
    {
        get
        {
            const uint accessScheme = 16;
            List<Guid> all = [];
            for (uint i = 0; ; i++)
            {
                Guid g = default;
                // Index i walks the plans from 0, and any nonzero result, including the one past
                // the last plan, ends the list rather than throwing. size is reset to a GUID's 16
                // bytes each round because the call writes to it.
                uint size = 16;
                if (PowerEnumerate(IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, accessScheme, i, ref g, ref size) != 0) return all;
                all.Add(g);
            }
        }
    }

    public void DuplicateScheme(Guid source, Guid copy)
    {
        // A pointer to a GUID asks powrprof to use that GUID rather than make one up.
        IntPtr target = Marshal.AllocHGlobal(16);
        try
        {
            // copy is written into the unmanaged buffer before the call, and the finally frees the
            // buffer whether or not duplication succeeds.
            Marshal.StructureToPtr(copy, target, false);
            Check(PowerDuplicateScheme(IntPtr.Zero, ref source, ref target));
        }
        finally { Marshal.FreeHGlobal(target); }
    }

    public void DeleteScheme(Guid scheme) => Check(PowerDeleteScheme(IntPtr.Zero, ref scheme));

    public (int Ac, int Dc)? GetPowerValue(Guid scheme, Guid subgroup, Guid setting)
    {
        // Null when either read fails, such as for a setting the plan does not hold; the DC value
        // is read only when the AC read succeeded. The unsigned indexes come back cast to int.
        if (PowerReadACValueIndex(IntPtr.Zero, ref scheme, ref subgroup, ref setting, out uint ac) != 0
            || PowerReadDCValueIndex(IntPtr.Zero, ref scheme, ref subgroup, ref setting, out uint dc) != 0) return null;
        return ((int)ac, (int)dc);
    }

    public void SetPowerValue(Guid scheme, Guid subgroup, Guid setting, int ac, int dc)
    {
        // Check throws when the AC write fails, so the DC write and the reapply are then skipped.
        Check(PowerWriteACValueIndex(IntPtr.Zero, ref scheme, ref subgroup, ref setting, (uint)ac));
        Check(PowerWriteDCValueIndex(IntPtr.Zero, ref scheme, ref subgroup, ref setting, (uint)dc));
        // The active plan takes new values only when it is set active again.
        if (scheme == ActiveScheme) SetActiveScheme(scheme);
    }

    /// <summary>
    /// True only when the value reads as the number 1; a missing value, another number or a
    /// non-number gives false.
    /// </summary>
    public bool HibernateEnabled =>
        Registry.Get(RegHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Power", "HibernateEnabled")?.AsNumber() == 1;

    public void SetHibernate(bool enabled)
    {
        using Process p = Process.Start(new ProcessStartInfo("powercfg.exe", enabled ? "/hibernate on" : "/hibernate off")
            { CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true })!;
        // Reading all the output before WaitForExit keeps powercfg from stalling on a full pipe.
        // On a nonzero exit code its trimmed output becomes the message, or a plain one when it
        // printed nothing.
        string said = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException(said.Trim().Length > 0 ? said.Trim() : "powercfg failed.");
    }

    private static void Check(uint error)
    {
        // powrprof returns a Win32 error code, zero on success, and any other code is thrown as a
        // Win32Exception.
        if (error != 0) throw new Win32Exception((int)error);
    }

    [DllImport("powrprof.dll")] private static extern uint PowerGetActiveScheme(IntPtr root, out IntPtr scheme);
    [DllImport("powrprof.dll")] private static extern uint PowerSetActiveScheme(IntPtr root, ref Guid scheme);
    [DllImport("powrprof.dll")] private static extern uint PowerEnumerate(IntPtr root, IntPtr scheme, IntPtr subgroup, uint flags, uint index, ref Guid buffer, ref uint size);
    [DllImport("powrprof.dll")] private static extern uint PowerDuplicateScheme(IntPtr root, ref Guid source, ref IntPtr target);
    [DllImport("powrprof.dll")] private static extern uint PowerDeleteScheme(IntPtr root, ref Guid scheme);
    [DllImport("powrprof.dll")] private static extern uint PowerReadACValueIndex(IntPtr root, ref Guid scheme, ref Guid subgroup, ref Guid setting, out uint value);
    [DllImport("powrprof.dll")] private static extern uint PowerReadDCValueIndex(IntPtr root, ref Guid scheme, ref Guid subgroup, ref Guid setting, out uint value);
    [DllImport("powrprof.dll")] private static extern uint PowerWriteACValueIndex(IntPtr root, ref Guid scheme, ref Guid subgroup, ref Guid setting, uint value);
    [DllImport("powrprof.dll")] private static extern uint PowerWriteDCValueIndex(IntPtr root, ref Guid scheme, ref Guid subgroup, ref Guid setting, uint value);
    [DllImport("kernel32.dll")] private static extern IntPtr LocalFree(IntPtr memory);
}
